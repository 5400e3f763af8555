using System;
using System.IO;
using System.IO.Ports;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Model.Communication.Linux
{
	/// <summary>
	/// An RS-485 line of the host for the Futus driver.
	/// </summary>
	public interface IConnectRS485
	{
		bool Trace { get; set; }

		bool IsOpen { get; }

		bool SetSerial(string portname, SerialPort serialPort);

		void Open();

		void Close();

		ResultInfo SendAndReceive(object sender, bool trace, ulong modulnummer, int code, int valueHigh, int valueLow,
		                          byte[] recvBuffer, ushort recvLength, int iTimeout, int iTimeoutRetry, params int[] values);
	}

	/// <summary>
	/// RS-485 line on a serial device of the host: writes the framed command and reads the reply
	/// of the expected length. A line that fails is reported as not opened, so that the next
	/// command opens it again.
	/// </summary>
	public class ConnectRS485 : ConnectRS485Base, IConnectRS485
	{
		public override bool IsOpen
		{
			get { return _serialPort != null && _serialPort.IsOpen; }
		}

		public override void Open()
		{
			_serialPort.Open();
		}

		public override void Close()
		{
			if (_serialPort != null)
			{
				_serialPort.Close();
			}
		}

		protected override ResultInfo SendAndReceive(object sender, bool trace, byte[] recvBuffer, ushort recvLength, int iTimeout)
		{
			Array.Clear(recvBuffer, 0, recvBuffer.Length);
			_receiveCounter = 0;
			try
			{
				_serialPort.DiscardInBuffer();
				_serialPort.Write(_sendBuffer, 0, _sendLength);
				_serialPort.ReadTimeout = iTimeout;
				while (_receiveCounter < recvLength)
				{
					_receiveCounter += _serialPort.Read(recvBuffer, _receiveCounter, recvLength - _receiveCounter);
				}
				return ResultInfo.OK;
			}
			catch (TimeoutException)
			{
				if (trace || Trace)
				{
					MsgMfc.SendTraceMessage(sender, PortName + ": " + _receiveCounter.ToString() + " von " + recvLength.ToString() + " Bytes nach " + iTimeout.ToString() + " ms");
				}
				return new ResultInfo(SystemMessageId.ComPortTimeout, new[] { PortName });
			}
			catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is UnauthorizedAccessException)
			{
				return new ResultInfo(new Exception("Fehler beim \u00d6ffnen der Schnittstelle " + PortName, ex), PortName);
			}
		}
	}
}
