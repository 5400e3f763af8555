using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Logic;

namespace Lorralor.Assemble.Model.Ports
{
	/// <summary>
	/// Creates the port class of a port type when a schema is read; null for a type without a
	/// class in this runtime.
	/// </summary>
	public class PortFactoryMfc
	{
		public virtual PortBaseMfc CreatePort(FunctionBlockMfc fb, PortTypes portType, ushort fbAddress)
		{
			switch (portType)
			{
				case PortTypes.Dummy:
					return new DummyPortMfc(fb, fbAddress);
				case PortTypes.Parameter:
					return new ParameterPortMfc(fb, fbAddress);
				case PortTypes.Scale:
					return new ScalePortMfc(fb, fbAddress);
				case PortTypes.Sine:
					return new SinePortMfc(fb, fbAddress);
				case PortTypes.Delay:
					return new DelayPortMfc(fb, fbAddress);
				case PortTypes.ChargePoint:
					return new Database.ChargePointPortMfc(fb, fbAddress);
				case PortTypes.Vehicle:
					return new Database.VehiclePortMfc(fb, fbAddress);
				default:
					return null;
			}
		}
	}
}
