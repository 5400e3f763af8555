using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
	/// <summary>
	/// EnOcean sensor or actor port: not part of this runtime; only what the configuration
	/// loader reads of it.
	/// </summary>
	public class EnoceanPortMfc : BasicPortBaseMfc
	{
		public EnoceanId SenderID;

		public EnoceanPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
			: base(fb, iFBAddress, PortTypes.None)
		{
		}

		public static bool IsSMACK(byte configType)
		{
			return false;
		}

		public static bool IsTEACHIN(byte configType)
		{
			return false;
		}
	}
}
