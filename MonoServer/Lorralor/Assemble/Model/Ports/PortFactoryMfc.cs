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
		/// <summary>
		/// Virtual, so a derived factory can add or replace types. Every port gets the function
		/// block and the block address unchanged. A new PortTypes value needs a case here, or
		/// schemas using it get null.
		/// </summary>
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
				case PortTypes.Bacnet:
					return new Extensions.BacnetPortMfc(fb, fbAddress);
				case PortTypes.Codesys:
					return new Extensions.CodesysPortMfc(fb, fbAddress);
				case PortTypes.Delay:
					return new DelayPortMfc(fb, fbAddress);
				case PortTypes.Temperature:
					return new Futus.TemperaturePortMfc(fb, fbAddress);
				case PortTypes.Mixing:
					return new Futus.MixingPortMfc(fb, fbAddress);
				case PortTypes.Modbus:
					return new Extensions.ModbusPortMfc(fb, fbAddress);
				case PortTypes.Analog:
					return new Futus.AnalogPortMfc(fb, fbAddress);
				case PortTypes.Impuls:
					return new Futus.ImpulsPortMfc(fb, fbAddress);
				case PortTypes.TemperatureCustom:
					return new Futus.TemperaturePortCustomMfc(fb, fbAddress);
				case PortTypes.Enocean:
					return new Extensions.EnoceanPortMfc(fb, fbAddress);
				case PortTypes.MBus:
					return new Extensions.MBusPortMfc(fb, fbAddress);
				case PortTypes.Sms:
					return new Extensions.SmsPortMfc(fb, fbAddress);
				case PortTypes.SWITCH_OUTPUT_A:
					return new Extensions.MQTTPortMfc(fb, fbAddress);
				case PortTypes.MQTTIO:
					return new Extensions.MQTTIOPortMfc(fb, fbAddress);
				case PortTypes.PID:
					return new PIDPortMfc(fb, fbAddress);
				case PortTypes.Summary:
					return new SummaryPortMfc(fb, fbAddress);
				case PortTypes.Blink:
					return new BlinkPortMfc(fb, fbAddress);
				case PortTypes.LocalTime:
					return new LocalTimePortMfc(fb, fbAddress);
				case PortTypes.Timetable:
					return new TimetablePortMfc(fb, fbAddress);
				case PortTypes.Anomalie:
					return new AnomaliePortMfc(fb, fbAddress);
				case PortTypes.Awattar:
					return new AwattarPortMfc(fb, fbAddress);
				case PortTypes.BalanceClient:
					return new BalanceClientPortMfc(fb, fbAddress);
				case PortTypes.BalanceMaster:
					return new BalanceMasterPortMfc(fb, fbAddress);
				case PortTypes.Emsel:
					return new EmselPortMfc(fb, fbAddress);
				case PortTypes.EntsoE:
					return new EntsoEPortMfc(fb, fbAddress);
				case PortTypes.PowerOptimizer:
					return new PowerOptimizerPortMfc(fb, fbAddress);
				case PortTypes.File:
					return new Extensions.FilePortMfc(fb, fbAddress);
				case PortTypes.KNXIn:
					return new Extensions.KNXInPortMfc(fb, fbAddress);
				case PortTypes.ChargePoint:
					return new Database.ChargePointPortMfc(fb, fbAddress);
				case PortTypes.Vehicle:
					return new Database.VehiclePortMfc(fb, fbAddress);
				// Unknown types return null instead of throwing, so each caller has to check for
				// null before using the port.
				default:
					return null;
			}
		}
	}
}
