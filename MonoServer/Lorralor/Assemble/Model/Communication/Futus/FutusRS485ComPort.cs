using System;
using System.IO.Ports;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.Linux;

namespace Lorralor.Assemble.Model.Communication.Futus
{
	/// <summary>
	/// Futus modules on an RS-485 line (COM setting, 9600 baud). Only the commands the line
	/// names are sent: 0x41 gives a module a new address (the reply comes from the new one),
	/// 0xFA resets a module (the reply comes from address 1). Port values have no command here
	/// and report that they cannot be read.
	/// </summary>
	public class FutusRS485ComPort : NoComPort, IComPortMfc
	{
		private const int ChangeAddressCommand = 0x41;
		private const int ResetCommand = 0xFA;
		private const ushort ReplyLength = 6;
		private const int Timeout = 200;
		private const int TimeoutRetry = 500;

		private readonly IConnectRS485 _connection;

		public FutusRS485ComPort(IConnectRS485 connection)
		{
			_connection = connection;
		}

		public new bool IsConnected
		{
			get { return _connection.IsOpen; }
		}

		public new ResultInfo Connect()
		{
			return Connect(ConnectInfo);
		}

		public new ResultInfo Connect(CommunicationInterface oConnectInfo)
		{
			ConnectInfo = oConnectInfo;
			string portName = oConnectInfo.GetStringSetting(InterfaceSettingIndex.COM);
			try
			{
				_connection.Trace = Trace;
				_connection.SetSerial(portName, new SerialPort(portName, 9600, Parity.None));
				_connection.Open();
				return ResultInfo.OK;
			}
			catch (Exception ex)
			{
				return new ResultInfo(ex, SystemMessageId.CantConnect, new[] { GetType().Name, portName });
			}
		}

		public new ResultInfo Disconnect()
		{
			_connection.Close();
			return ResultInfo.OK;
		}

		public new ResultInfo ReConnect()
		{
			return Connect(ConnectInfo);
		}

		public new ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress)
		{
			return _connection.SendAndReceive(this, Trace, iOldAddress, ChangeAddressCommand, 0, (int)iNewAddress, new byte[ReplyLength], ReplyLength, Timeout, TimeoutRetry);
		}

		public new ResultInfo ResetModul(ulong iAddress)
		{
			return _connection.SendAndReceive(this, Trace, iAddress, ResetCommand, 0, 0, new byte[ReplyLength], ReplyLength, Timeout, TimeoutRetry);
		}
	}
}
