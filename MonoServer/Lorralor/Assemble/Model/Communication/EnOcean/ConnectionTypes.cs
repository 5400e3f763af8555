namespace Lorralor.Assemble.Model.Communication.EnOcean
{
	/// <summary>
	/// How the EnOcean driver reaches its device.
	/// </summary>
	public enum ConnectionTypes : byte
	{
		ESP3 = 0,
		EVC = 1,
	}
}
