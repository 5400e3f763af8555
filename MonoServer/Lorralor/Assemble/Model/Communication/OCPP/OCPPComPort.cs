using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Velvodor.OCPP16;

namespace Lorralor.Assemble.Model.Communication.OCPP
{
	/// <summary>
	/// Driver of the OCPP interface. The stations talk to the central system of the schema's
	/// charge point ports over WebSocket; its listener runs in the OCPP connector assembly
	/// beside the program, so the interface is connected when that assembly is there. Its
	/// modules have no pins to poll or write.
	/// </summary>
	public class OCPPComPort : NoComPort, IComPortMfc
	{
		private bool connected;

		public new bool IsConnected
		{
			get { return connected; }
		}

		public new ResultInfo Connect()
		{
			connected = File.Exists(Path.Combine(AppContext.BaseDirectory, Constants.Dll_Connector_NET));
			if (Trace)
			{
				MsgMfc.SendTraceMessage(this, "OCPP connector " + Constants.Dll_Connector_NET + (connected ? " found" : " missing"));
			}
			return connected ? ResultInfo.OK : CantConnect();
		}

		public new ResultInfo Connect(CommunicationInterface oConnectInfo)
		{
			ConnectInfo = oConnectInfo;
			return Connect();
		}

		public new ResultInfo Disconnect()
		{
			connected = false;
			return ResultInfo.OK;
		}

		public new ResultInfo ReConnect()
		{
			return Connect();
		}

		public new ResultInfo CanConnect(CommunicationInterface oConnectInfo)
		{
			return File.Exists(Path.Combine(AppContext.BaseDirectory, Constants.Dll_Connector_NET)) ? ResultInfo.OK : CantConnect();
		}

		public new ResultInfo SetPortValue(BasicPortBaseMfc port)
		{
			return connected ? ResultInfo.OK : CantConnect();
		}

		public new ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
		{
			return SetPortValue(port);
		}

		public new ResultInfo GetPortValue(BasicPortBaseMfc port)
		{
			return SetPortValue(port);
		}

		public new ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
		{
			return SetPortValue(port);
		}
	}
}
