namespace Lorralor.Assemble.Model.Communication.EnOcean
{
	/// <summary>
	/// State of a teach-in or teach-out, reported to the engineering tool as one byte.
	/// </summary>
	public enum TeachInStates : byte
	{
		None = 0,
		Active = 1,
		Failure = 2,
	}
}
