namespace Lorralor.Assemble.Model.Communication.EnOcean.common
{
	/// <summary>
	/// Marks radio packets whose user data has a variable length (VLD).
	/// </summary>
	public interface IParseDataVLD
	{
	}
}
