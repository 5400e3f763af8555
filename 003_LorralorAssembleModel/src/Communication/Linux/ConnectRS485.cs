namespace Lorralor.Assemble.Model.Communication.Linux
{
	/// <summary>
	/// An RS-485 line of the host for the Futus driver.
	/// </summary>
	public interface IConnectRS485
	{
	}

	/// <summary>
	/// RS-485 line: not part of this runtime.
	/// </summary>
	public class ConnectRS485 : IConnectRS485
	{
	}
}
