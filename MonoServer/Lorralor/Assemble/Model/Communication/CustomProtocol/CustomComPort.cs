using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.CustomProtocol
{
	/// <summary>
	/// Custom protocol driver: SMS ports through a GSM modem on the serial line (ConnectCustomSerial).
	/// Polling reads the received SMS; a text on a port is sent on its own thread. The Ethernet
	/// connection has no protocol here and reports that it cannot connect.
	/// </summary>
	public class CustomComPort : NoComPort, IComPortMfc
	{
		public ConnectionTypes ConnectionType;
		private ConnectCustomSerial _connection;

		public new bool IsConnected
		{
			get { return _connection != null; }
		}

		public new ResultInfo Connect()
		{
			return Connect(ConnectInfo);
		}

		public new ResultInfo Connect(CommunicationInterface oConnectInfo)
		{
			ConnectInfo = oConnectInfo;
			if (ConnectionType != ConnectionTypes.Serial)
			{
				return CantConnect();
			}
			_connection = new ConnectCustomSerial(oConnectInfo);
			_connection.Trace = Trace;
			return ResultInfo.OK;
		}

		public new ResultInfo ReConnect()
		{
			return Connect(ConnectInfo);
		}

		public new ResultInfo GetPortValue(BasicPortBaseMfc port)
		{
			SmsPortMfc smsPort = port as SmsPortMfc;
			if (smsPort == null || _connection == null)
			{
				return CantConnect();
			}
			ResultInfo result = _connection.SmsModemInitialize(smsPort);
			if (result.CanContinue)
			{
				_connection.CallSmsReadMessage(new object[] { smsPort });
			}
			return result;
		}

		public new ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
		{
			return GetPortValue(port);
		}

		public new ResultInfo SetPortValue(BasicPortBaseMfc port)
		{
			SmsPortMfc smsPort = port as SmsPortMfc;
			if (smsPort == null || _connection == null)
			{
				return CantConnect();
			}
			ResultInfo result = _connection.SmsModemInitialize(smsPort);
			if (result.CanContinue)
			{
				new Thread(_connection.CallSmsSendMessage) { Name = "SMS " + smsPort.Name, IsBackground = true }.Start(new object[] { smsPort });
			}
			return result;
		}

		public new ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
		{
			return SetPortValue(port);
		}
	}
}
