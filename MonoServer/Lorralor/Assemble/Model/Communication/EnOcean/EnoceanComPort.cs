using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Address;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Utils;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.EnOcean
{
	/// <summary>
	/// EnOcean gateway on a serial line (COM setting, ESP3 at 57600 baud). A reader thread keeps
	/// the last radio telegram of every sender; polling puts its value on the ports of that sender.
	/// Frames with a wrong CRC are dropped. A port in teach-in takes the id of the next teach-in
	/// telegram of its profile, or of the device that the gateway's smart acknowledge confirms.
	/// </summary>
	public class EnoceanComPort : NoComPort, IComPortMfc
	{
		private const byte SmartAckWriteLearnMode = 1;
		private const byte SmartAckWriteLearnConfirm = 5;
		private const byte LearnIn = 0x00;
		private const byte LearnOut = 0x20;
		private const byte NoPlaceForSensor = 0x13;

		private readonly object _lock = new object();
		private readonly Dictionary<uint, RadioPacket> _lastTelegrams = new Dictionary<uint, RadioPacket>();
		private readonly Dictionary<EnoceanPortMfc, RadioPacket> _applied = new Dictionary<EnoceanPortMfc, RadioPacket>();
		private readonly List<EnoceanPortMfc> _teachIn = new List<EnoceanPortMfc>();
		private readonly Dictionary<uint, uint> _postMasters = new Dictionary<uint, uint>();
		private SerialPort _serialPort;
		private Thread _reader;

		public ConnectionTypes ConnectionType;
		public int BadFrames;

		public EnoceanComPort(ConnectionTypes connectionType)
		{
			ConnectionType = connectionType;
		}

		public new bool IsConnected
		{
			get { return _serialPort != null && _serialPort.IsOpen; }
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
				Disconnect();
				_serialPort = new SerialPort(portName, 57600, Parity.None, 8, StopBits.One);
				_serialPort.ReadTimeout = 200;
				_serialPort.Open();
				_reader = new Thread(ReadTelegrams) { Name = "EnOcean " + portName, IsBackground = true };
				_reader.Start(_serialPort);
				return ResultInfo.OK;
			}
			catch (Exception ex)
			{
				return new ResultInfo(ex, SystemMessageId.CantConnect, new[] { GetType().Name, portName });
			}
		}

		public new ResultInfo Disconnect()
		{
			SerialPort serialPort = _serialPort;
			_serialPort = null;
			if (serialPort != null)
			{
				serialPort.Dispose();
			}
			return ResultInfo.OK;
		}

		public new ResultInfo ReConnect()
		{
			return Connect(ConnectInfo);
		}

		public new ResultInfo CanConnect(CommunicationInterface oConnectInfo)
		{
			return System.IO.File.Exists(oConnectInfo.GetStringSetting(InterfaceSettingIndex.COM)) ? ResultInfo.OK : CantConnect();
		}

		private void ReadTelegrams(object state)
		{
			SerialPort serialPort = (SerialPort)state;
			List<byte> received = new List<byte>();
			byte[] buffer = new byte[256];
			while (serialPort == _serialPort)
			{
				try
				{
					int count = serialPort.Read(buffer, 0, buffer.Length);
					for (int i = 0; i < count; i++)
					{
						received.Add(buffer[i]);
					}
					int badFrames = BadFrames;
					for (ESP3RawPacket packet = ESP3RawPacket.Take(received, ref badFrames); packet != null; packet = ESP3RawPacket.Take(received, ref badFrames))
					{
						Handle(packet);
					}
					if (badFrames != BadFrames)
					{
						BadFrames = badFrames;
						if (Trace)
						{
							LogMfc.Debug("EnOcean: frame with wrong CRC dropped, " + badFrames.ToString() + " so far");
						}
					}
				}
				catch (TimeoutException)
				{
				}
				catch (Exception ex)
				{
					if (serialPort == _serialPort)
					{
						LogMfc.DebugExc("EnOcean: reading " + serialPort.PortName, ex);
						Thread.Sleep(200);
					}
				}
			}
		}

		private void Handle(ESP3RawPacket packet)
		{
			try
			{
				if (packet.PacketType == ESP3RawPacket.TypeRadio)
				{
					HandleTelegram(ParseTelegram(packet));
				}
				else if (packet.PacketType == ESP3RawPacket.TypeEvent && packet.Data.Length == 17 && packet.Data[0] == (byte)EventPacket.EventCodes.SA_CONFIRM_LEARN)
				{
					HandleConfirmLearn(new ConfirmLearnEventPacket(packet));
				}
				else if (Trace)
				{
					LogMfc.Debug("EnOcean: packet type " + packet.PacketType.ToString() + ", " + Convert.ToHexString(packet.Data));
				}
			}
			catch (Exception ex)
			{
				LogMfc.DebugExc("EnOcean: packet type " + packet.PacketType.ToString() + " not read", ex);
			}
		}

		private static RadioPacket ParseTelegram(ESP3RawPacket packet)
		{
			switch ((EnoceanRadioTypes)packet.Data[0])
			{
				case EnoceanRadioTypes.RadioRPS_F6:
					return new RadioPacketRPS_F6(packet);
				case EnoceanRadioTypes.RadioBS1_D5:
					return new RadioPacket1BS_D5(packet);
				case EnoceanRadioTypes.RadioVLD_D2:
					return new RadioPacketVLD_D2(packet);
				default:
					return new RadioPacket(packet);
			}
		}

		private void HandleTelegram(RadioPacket telegram)
		{
			if (Trace)
			{
				LogMfc.Debug("EnOcean: " + telegram.SenderId.ToString() + " " + telegram.RadioType.ToString() + " " + Convert.ToHexString(telegram.UserData));
			}
			lock (_lock)
			{
				_lastTelegrams[telegram.SenderId.Value] = telegram;
				foreach (EnoceanPortMfc port in _teachIn.ToArray())
				{
					if (IsTeachInTelegram(port, telegram))
					{
						Learnt(port, telegram.SenderId);
					}
				}
			}
		}

		private static bool IsTeachInTelegram(EnoceanPortMfc port, RadioPacket telegram)
		{
			switch (port.ConfigType)
			{
				case EnoceanPortMfc.Rocker:
					return telegram is RadioPacketRPS_F6;
				case EnoceanPortMfc.Contact:
					return telegram is RadioPacket1BS_D5 && !((RadioPacket1BS_D5)telegram).IsData;
				case EnoceanPortMfc.Temperature:
					return telegram.RadioType == EnoceanRadioTypes.RadioBS4_A5 && telegram.UserData.Length == 4 && !EnoceanPortMfc.IsData4BS(telegram);
				default:
					return false;
			}
		}

		private void Learnt(EnoceanPortMfc port, EnoceanId id)
		{
			_teachIn.Remove(port);
			_applied.Remove(port);
			port.SenderID = id;
			MsgMfc.SendTraceMessage(port, "EnOcean Teach In " + port.Name + ": " + id.ToString());
		}

		/// <summary>
		/// The gateway asks whether a device may learn in through smart acknowledge; a port waiting
		/// for it takes the device and the gateway is told to confirm.
		/// </summary>
		private void HandleConfirmLearn(ConfirmLearnEventPacket confirm)
		{
			lock (_lock)
			{
				EnoceanPortMfc port = _teachIn.Find(p => EnoceanPortMfc.IsSMACK(p.ConfigType));
				_postMasters[confirm.SmartAckClientId] = confirm.PostMasterId;
				if (port != null)
				{
					Learnt(port, EnoceanId.FromUint(confirm.SmartAckClientId));
				}
				Write(new ESP3RawPacket(ESP3RawPacket.TypeResponse, new byte[] { ReturnCodes.OK, 0, 0, port != null ? LearnIn : NoPlaceForSensor }, null));
			}
		}

		private bool Write(ESP3RawPacket packet)
		{
			try
			{
				byte[] frame = packet.ToBytes();
				_serialPort.Write(frame, 0, frame.Length);
				return true;
			}
			catch (Exception ex)
			{
				LogMfc.DebugExc("EnOcean: write", ex);
				return false;
			}
		}

		/// <summary>
		/// Puts the value of the port's sender's last telegram on the port, once per telegram.
		/// </summary>
		public new ResultInfo GetPortValue(BasicPortBaseMfc port)
		{
			EnoceanPortMfc enoceanPort = port as EnoceanPortMfc;
			if (enoceanPort == null || enoceanPort.SenderID == null)
			{
				return ResultInfo.OK;
			}
			RadioPacket telegram;
			lock (_lock)
			{
				if (!_lastTelegrams.TryGetValue(enoceanPort.SenderID.Value, out telegram) || (_applied.TryGetValue(enoceanPort, out RadioPacket applied) && applied == telegram))
				{
					return ResultInfo.OK;
				}
				_applied[enoceanPort] = telegram;
			}
			double? value = enoceanPort.Decode(telegram);
			if (value.HasValue)
			{
				enoceanPort.Current.Value = value.Value;
			}
			return ResultInfo.OK;
		}

		public new ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
		{
			return GetPortValue(port);
		}

		/// <summary>
		/// A new sender id for the port: its value comes from that sender's telegrams from now on.
		/// </summary>
		public void InitializePort(EnoceanPortMfc port)
		{
			lock (_lock)
			{
				_applied.Remove(port);
			}
			GetPortValue(port);
		}

		/// <summary>
		/// Starts the teach-in of the port: it takes the next teach-in telegram of its profile; a
		/// smart-acknowledge port switches the gateway's learn mode on for a minute.
		/// </summary>
		public bool TeachInOneEVC(byte address, EnoceanPortMfc port, object argument)
		{
			lock (_lock)
			{
				if (!_teachIn.Contains(port))
				{
					_teachIn.Add(port);
				}
				if (EnoceanPortMfc.IsSMACK(port.ConfigType))
				{
					return Write(new ESP3RawPacket(ESP3RawPacket.TypeSmartAckCommand, new byte[] { SmartAckWriteLearnMode, 1, 0, 0, 0, 0xEA, 0x60 }, null));
				}
				return IsConnected;
			}
		}

		/// <summary>
		/// Ends the teach-in of the port and has the gateway teach its smart-acknowledge device out;
		/// a port taught in by telegram forgets its sender.
		/// </summary>
		public bool TeachOutOneSmackEVC(byte address, EnoceanPortMfc port)
		{
			lock (_lock)
			{
				_teachIn.Remove(port);
				if (port.SenderID == null)
				{
					return false;
				}
				if (!EnoceanPortMfc.IsSMACK(port.ConfigType))
				{
					_applied.Remove(port);
					port.SenderID = null;
					return true;
				}
				_postMasters.TryGetValue(port.SenderID.Value, out uint postMaster);
				ByteArray command = new ByteArray(12);
				command.AddBytes(new byte[] { SmartAckWriteLearnConfirm, 0x01, 0xF4, LearnOut });
				command.AddBytes(EnoceanId.FromUint(postMaster).ToBytes());
				command.AddBytes(port.SenderID.ToBytes());
				return Write(new ESP3RawPacket(ESP3RawPacket.TypeSmartAckCommand, command.Array, null));
			}
		}
	}
}
