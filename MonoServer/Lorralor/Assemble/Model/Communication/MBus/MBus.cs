using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.MBus
{
	/// <summary>
	/// M-Bus master on a serial line (EN 13757-2/-3). The COM setting names the device file, the
	/// line runs at BaudRate (default GlobalsMfc.MBUS_BASE_BAUDRATE), 8 data bits, Parity (default
	/// even), 1 stop bit. Each poll reads the meter of an M-Bus port at the port's MAddress: for
	/// CFMU the meter application is reset (SND_UD with CI 0x50, or SND_NKE when that gets no
	/// answer) and its data read with REQ_UD2, the FCB alternating, as long as its RSP_UD frames
	/// announce more records; any other CFields value is sent as the C field of one short frame. A
	/// frame that LPDU.Parse rejects (length, stop character, checksum) counts as no answer; each
	/// request is sent at most twice.
	/// </summary>
	public class MBus : IComPortMfc
	{
		private readonly object _lock = new object();
		private SerialPort _serialPort;

		public bool Trace { get; set; }

		public bool IsConnected
		{
			get { return _serialPort != null && _serialPort.IsOpen; }
		}

		public CommunicationInterface ConnectInfo { get; set; }

		public ResultInfo Connect()
		{
			string com = ConnectInfo.GetStringSetting(InterfaceSettingIndex.COM);
			try
			{
				Disconnect();
				Parity parity = ConnectInfo.Settings.ContainsKey((byte)InterfaceSettingIndex.Parity)
					? (Parity)Enum.Parse(typeof(Parity), ConnectInfo.GetStringSetting(InterfaceSettingIndex.Parity), true)
					: Parity.Even;
				_serialPort = new SerialPort(com, ConnectInfo.GetIntSetting(InterfaceSettingIndex.BaudRate, GlobalsMfc.MBUS_BASE_BAUDRATE), parity, 8, StopBits.One);
				_serialPort.ReadTimeout = ConnectInfo.GetIntSetting(InterfaceSettingIndex.ReceiveTimeout, 1000);
				_serialPort.WriteTimeout = ConnectInfo.GetIntSetting(InterfaceSettingIndex.SendTimeout, 1000);
				_serialPort.Open();
				return ResultInfo.OK;
			}
			catch (Exception ex)
			{
				Disconnect();
				return new ResultInfo(SystemMessageId.ComPortMissing, new[] { com + ": " + ex.Message }, true);
			}
		}

		public ResultInfo Connect(CommunicationInterface oConnectInfo)
		{
			ConnectInfo = oConnectInfo;
			return Connect();
		}

		public ResultInfo Disconnect()
		{
			lock (_lock)
			{
				if (_serialPort != null)
				{
					_serialPort.Dispose();
					_serialPort = null;
				}
			}
			return ResultInfo.OK;
		}

		public ResultInfo ReConnect()
		{
			return Connect();
		}

		public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
		{
			string com = oConnectInfo.GetStringSetting(InterfaceSettingIndex.COM);
			return File.Exists(com) ? ResultInfo.OK : new ResultInfo(SystemMessageId.ComPortMissing, new[] { com }, true);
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

		/// <summary>
		/// Meters only deliver values: nothing is written.
		/// </summary>
		public ResultInfo SetPortValue(BasicPortBaseMfc port)
		{
			return ResultInfo.OK;
		}

		public ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
		{
			return ResultInfo.OK;
		}

		/// <summary>
		/// Reads the port's meter: MultiInputs[i] gets data block Items[i].Id (1-based) of the
		/// answer to Items[i].CField, -1 where that block is missing or no number; Current gets 100
		/// when the meter answered, else 0.
		/// </summary>
		public ResultInfo GetPortValue(BasicPortBaseMfc port)
		{
			MBusPortMfc meter = port as MBusPortMfc;
			if (meter == null)
			{
				return new ResultInfo(SystemMessageId.InvalidPortType, new[] { port.GetModulInfo() });
			}
			string error = "not connected";
			bool hasValue = false;
			lock (_lock)
			{
				foreach (CFields cField in meter.Config.GetCFields().Where(c => c != CFields.NONE && IsConnected))
				{
					VariableDataResponse data = ReadMeter((byte)meter.MAddress, cField, ref error);
					if (data == null)
					{
						continue;
					}
					hasValue = true;
					VariableDataBlock[] blocks = data.GetVariableDataBlocks();
					foreach (VariableDataBlock block in blocks)
					{
						string text = block.Parse(Trace);
						if (text != string.Empty)
						{
							MsgMfc.SendTraceMessage(meter, text);
						}
					}
					for (int i = 0; i < meter.MultiInputs.Length && i < meter.Config.Items.Length; i++)
					{
						MBusPortConfigItem item = meter.Config.Items[i];
						if (item.CField == cField && meter.MultiInputs[i] != null)
						{
							double value = -1;
							try
							{
								value = Convert.ToDouble(blocks[item.Id - 1].OutputData);
							}
							catch (Exception)
							{
							}
							meter.MultiInputs[i].SetValueFromPin(value, Trace);
						}
					}
				}
			}
			meter.Current.SetValueFromPin(hasValue ? 100 : 0, Trace);
			return hasValue ? ResultInfo.OK : new ResultInfo(SystemMessageId.PortGetValueFailed, new[] { port.GetModulInfo(), error });
		}

		public ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
		{
			return GetPortValue(port);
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

		private ResultInfo NotSupported(string command)
		{
			return new ResultInfo(SystemMessageId.ComPortCommandError, new[] { "M-Bus: " + command });
		}

		public ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress)
		{
			return NotSupported("ChangeAddress");
		}

		public ResultInfo ResetModul(ulong iAddress)
		{
			return NotSupported("ResetModul");
		}

		public ResultInfo GetModulType(int timeout, ulong iAddress, out int iFutusType, out string strFirmware, out string strFullFirmware)
		{
			iFutusType = 0;
			strFirmware = string.Empty;
			strFullFirmware = string.Empty;
			return NotSupported("GetModulType");
		}

		public ResultInfo GetFirstModulType(int timeout, out ulong iAddress, out int iFutusType, out string strFirmware, out string strFullFirmware)
		{
			iAddress = 0;
			return GetModulType(timeout, 0, out iFutusType, out strFirmware, out strFullFirmware);
		}

		private VariableDataResponse ReadMeter(byte address, CFields cField, ref string error)
		{
			if (cField != CFields.CFMU)
			{
				return Request(address, (byte)cField, ref error);
			}
			// SND_UD 0x53, CI 0x50 (application reset), data 0; SND_NKE 0x40 when not acknowledged.
			byte[] reset = { 0x68, 0x04, 0x04, 0x68, 0x53, address, 0x50, 0x00, (byte)(0x53 + address + 0x50), 0x16 };
			if (Exchange(reset, ref error) == null)
			{
				Exchange(ShortFrame(0x40, address), ref error);
			}
			VariableDataResponse data = Request(address, 0x7B, ref error);
			byte fcb = 0x5B;
			for (int count = 20; data != null && data.ReadMoreDataRecords && count > 0; count--)
			{
				VariableDataResponse more = Request(address, fcb, ref error);
				if (more == null)
				{
					return null;
				}
				data.Append(more);
				fcb ^= 0x20;
			}
			return data;
		}

		private static byte[] ShortFrame(byte control, byte address)
		{
			return new byte[] { 0x10, control, address, (byte)(control + address), 0x16 };
		}

		// A short frame whose answer is an RSP_UD long frame.
		private VariableDataResponse Request(byte address, byte control, ref string error)
		{
			LPDU answer = Exchange(ShortFrame(control, address), ref error);
			if (answer == null || answer.GetMsgType() != LPDU.MSG_TYPE.LONG_MSG)
			{
				return null;
			}
			try
			{
				VariableDataResponse data = new VariableDataResponse(address);
				data.Parse(answer.GetAPDU());
				return data;
			}
			catch (Exception ex)
			{
				error = ex.Message;
				return null;
			}
		}

		private LPDU Exchange(byte[] request, ref string error)
		{
			for (int i = 0; i < 2; i++)
			{
				try
				{
					_serialPort.DiscardInBuffer();
					_serialPort.Write(request, 0, request.Length);
					LPDU answer = new LPDU(ReadFrame());
					error = answer.Parse();
					if (error == string.Empty)
					{
						return answer;
					}
					MsgMfc.SendTraceMessage(ConnectInfo, "M-Bus " + BitConverter.ToString(request) + ": " + error);
				}
				catch (Exception ex)
				{
					error = ex is TimeoutException ? "no answer" : ex.Message;
				}
			}
			return null;
		}

		// Skips to a start character and reads the frame it begins: 0xE5, 5 bytes after 0x10,
		// L + 6 bytes after 0x68.
		private byte[] ReadFrame()
		{
			int start;
			while (!LPDU.STARTZEICHEN.Contains((byte)(start = _serialPort.ReadByte())))
			{
			}
			byte[] frame = new byte[start == 0x68 ? 4 : start == 0x10 ? 5 : 1];
			frame[0] = (byte)start;
			ReadInto(frame, 1);
			if (start == 0x68)
			{
				Array.Resize(ref frame, frame[1] + 6);
				ReadInto(frame, 4);
			}
			return frame;
		}

		private void ReadInto(byte[] frame, int offset)
		{
			while (offset < frame.Length)
			{
				offset += _serialPort.Read(frame, offset, frame.Length - offset);
			}
		}
	}
}
