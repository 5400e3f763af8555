namespace Lorralor.Assemble.Model.Communication.EnOcean
{
	/// <summary>
	/// EnOcean driver: not part of this runtime; it reports that it cannot connect.
	/// </summary>
	public class EnoceanComPort : NoComPort
	{
		public EnoceanComPort(ConnectionTypes connectionType)
		{
		}

		public void InitializePort(Ports.Extensions.EnoceanPortMfc port)
		{
		}

		public bool TeachInOneEVC(byte address, Ports.Extensions.EnoceanPortMfc port, object argument)
		{
			return false;
		}

		public bool TeachOutOneSmackEVC(byte address, Ports.Extensions.EnoceanPortMfc port)
		{
			return false;
		}
	}
}

namespace Lorralor.Assemble.Model.Communication.EnOcean
{
	/// <summary>
	/// State of a teach-in reported to the engineering tool.
	/// </summary>
	public enum TeachInStates : byte
	{
		None = 0,
		Active = 1,
		Failure = 2
	}
}
