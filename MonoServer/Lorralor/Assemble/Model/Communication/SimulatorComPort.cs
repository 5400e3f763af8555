using System.Collections.Concurrent;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;

namespace Lorralor.Assemble.Model.Communication
{
	/// <summary>
	/// Driver of a simulated interface: the pins of its modules are values in memory. A value
	/// written to a pin (module address, pin, connector) is what a read of that pin returns, so
	/// an input port reads what an output port on the same pin wrote; a pin never written keeps
	/// its port's value.
	/// </summary>
	public class SimulatorComPort : IComPortMfc
	{
		/// <summary>
		/// Key "address/pin/connector": module 3, pin 2, connector 1 gives "3/2/1". Ports without a
		/// module use address 0, so they share a value per pin and connector.
		/// </summary>
		private readonly ConcurrentDictionary<string, DoubleN> pins = new ConcurrentDictionary<string, DoubleN>();
		/// <summary>
		/// Only reported by IsConnected; reads and writes work while disconnected too.
		/// </summary>
		private bool connected;

		public bool Trace { get; set; }

		public bool IsConnected
		{
			get { return connected; }
		}

		public CommunicationInterface ConnectInfo { get; set; }

		private static string GetKey(BasicPortBaseMfc port, PortConnector connector)
		{
			return (port.Modul == null ? 0UL : port.Modul.Address).ToString() + "/" + port.MAddress.ToString() + "/" + connector.ConID.ToString();
		}

		public ResultInfo Connect()
		{
			connected = true;
			if (Trace)
			{
				MsgMfc.SendTraceMessage(this, "Simulated interface connected: " + (ConnectInfo == null ? string.Empty : ConnectInfo.DetailName));
			}
			return ResultInfo.OK;
		}

		public ResultInfo Connect(CommunicationInterface oConnectInfo)
		{
			ConnectInfo = oConnectInfo;
			return Connect();
		}

		public ResultInfo Disconnect()
		{
			connected = false;
			return ResultInfo.OK;
		}

		public ResultInfo ReConnect()
		{
			return Connect();
		}

		public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
		{
			return ResultInfo.OK;
		}

		public ResultInfo Initialize(SchemaMfc schema)
		{
			return ResultInfo.OK;
		}

		public ResultInfo InitializeModul(AnyModulMfc modul)
		{
			return ResultInfo.OK;
		}

		public ResultInfo UnInitializeModul(AnyModulMfc modul)
		{
			return ResultInfo.OK;
		}

		public ResultInfo SetPortValue(BasicPortBaseMfc port)
		{
			// The one-argument overloads act on the port's current connector.
			return SetPortValue(port, port.Current);
		}

		public ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
		{
			pins[GetKey(port, connector)] = connector.Value;
			// PinValue is set right away, as a device would confirm the written value.
			connector.PinValue = connector.Value;
			if (Trace)
			{
				MsgMfc.SendTraceMessage(port, "Simulated write " + GetKey(port, connector) + " = " + connector.Value.ToString());
			}
			return ResultInfo.OK;
		}

		public ResultInfo GetPortValue(BasicPortBaseMfc port)
		{
			return GetPortValue(port, port.Current);
		}

		public ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
		{
			DoubleN value;
			// For a pin never written the connector is left unchanged, and OK is still returned.
			if (pins.TryGetValue(GetKey(port, connector), out value))
			{
				connector.SetValueFromPin(value, false, port.ReadBeforeWrite);
			}
			return ResultInfo.OK;
		}

		public ResultInfo SetPortConfig(BasicPortBaseMfc port)
		{
			return ResultInfo.OK;
		}

		public ResultInfo GetPortConfig(BasicPortBaseMfc port)
		{
			return ResultInfo.OK;
		}

		public ResultInfo SetPortMode(KombiPortBaseMfc port)
		{
			return ResultInfo.OK;
		}

		public ResultInfo GetPortMode(KombiPortBaseMfc port)
		{
			return ResultInfo.OK;
		}

		public ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress)
		{
			// Keys are built from the module's address at each call, so after a changed address,
			// values written under the old one are no longer found.
			return ResultInfo.OK;
		}

		public ResultInfo ResetModul(ulong iAddress)
		{
			return ResultInfo.OK;
		}

		public ResultInfo GetModulType(int timeout, ulong iAddress, out int iFutusType, out string strFirmware, out string strFullFirmware)
		{
			// Any address reports type 0 and firmware "Simulator".
			iFutusType = 0;
			strFirmware = "Simulator";
			strFullFirmware = "Simulator";
			return ResultInfo.OK;
		}

		public ResultInfo GetFirstModulType(int timeout, out ulong iAddress, out int iFutusType, out string strFirmware, out string strFullFirmware)
		{
			iAddress = 0;
			return GetModulType(timeout, 0, out iFutusType, out strFirmware, out strFullFirmware);
		}
	}
}
