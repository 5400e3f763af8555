using System;
using System.IO.Ports;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.CustomProtocol
{
	/// <summary>
	/// The serial line of a custom protocol. The port opens on the first exchange (DiscardBuffer)
	/// and again after Disconnect.
	/// </summary>
	public class SerialPortProtocolConnector
	{
		private SerialPort _serialPort;

		public SerialPortProtocolConnector(string portName, int baudRate, Parity parity, StopBits stopBits, int dataBits)
		{
			_serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
		}

		public SerialPort GetSerialPort()
		{
			return _serialPort;
		}

		/// <summary>
		/// Opens the port if needed and drops what was received so far; false if the port cannot be
		/// opened.
		/// </summary>
		public bool DiscardBuffer()
		{
			try
			{
				if (!_serialPort.IsOpen)
					_serialPort.Open();
				_serialPort.DiscardInBuffer();
				return true;
			}
			catch (Exception ex)
			{
				LogMfc.Debug("SerialPortProtocolConnector " + _serialPort.PortName + ": " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// The next received byte, or -1 when none is waiting.
		/// </summary>
		public int ReadByte()
		{
			if (!_serialPort.IsOpen || _serialPort.BytesToRead == 0)
				return -1;
			return _serialPort.ReadByte();
		}

		public void Disconnect()
		{
			if (_serialPort.IsOpen)
				_serialPort.Close();
		}
	}
}
