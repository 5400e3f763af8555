using System;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Distributed;

namespace Lorralor.Assemble.Model.Communication.Modbus
{
	public class ModbusComPort : IComPortMfc
	{
		protected CommandItemQueue _itemQueue = new CommandItemQueue();

		protected ConnectModbusBase _modbus;

		private ConnectionTypes _connectionType;

		protected CommunicationInterface _connectInfo;

		protected CommandProcessor _processor;

		private bool _trace;

		private bool _reconnected;

		public bool DisconnectAtTimeout = true;

		protected long _nextConnectTicks;

		private static readonly int[] _retryDelaySeconds = new int[4] { 5, 10, 20, 30 };

		protected int _connectRetries;

		public ConnectionTypes ConnectionType
		{
			get
			{
				return _connectionType;
			}
			set
			{
				_connectionType = value;
			}
		}

		public virtual bool Trace
		{
			get
			{
				return _trace;
			}
			set
			{
				_trace = value;
			}
		}

		public bool Reconnected
		{
			get
			{
				return _reconnected;
			}
			set
			{
				_reconnected = value;
			}
		}

		public ModbusComPort()
		{
			_processor = new CommandProcessor(_itemQueue, this);
		}

		public void SetManualRTS(bool value)
		{
			if (_modbus != null && _modbus is ConnectModbusRTU)
			{
				((ConnectModbusRTU)_modbus).ManualRTS = value;
			}
		}

		public virtual ResultInfo Connect()
		{
			return Connect(ConnectInfo);
		}

		public ResultInfo Connect(CommunicationInterface oConnectInfo)
		{
			_connectInfo = oConnectInfo;
			LogMfc.Debug(cy.yq(-1704827247) + _connectInfo.DetailName);
			_itemQueue.QueueName = cy.yq(-1704827148) + _connectInfo.DetailName;
			return ConnectInternal(verbose: false);
		}

		public int ConnectRetries => _connectRetries;

		protected void ConnectFailed(Exception exc, string connectionInfo)
		{
			// Backoff by retry count: 0-1 retries wait 5 s, 2-10 wait 10 s, 11-80 wait 20 s, above
			// 80 wait 30 s. The counter stops rising once it passes 80, so it is at most 81 and
			// the delay stays at 30 s.
			int delayIndex = ((_connectRetries > 80) ? 3 : ((_connectRetries <= 10) ? ((_connectRetries > 1) ? 1 : 0) : 2));
			if (delayIndex < 3)
			{
				_connectRetries++;
			}
			// One tick is 100 ns, so 10,000,000 ticks is one second. For example, with 5 retries
			// the index is 1 and the next attempt is allowed 10 s from now.
			_nextConnectTicks = DateTime.UtcNow.Ticks + 10000000L * _retryDelaySeconds[delayIndex];
		}

		private ResultInfo ConnectInternal(bool verbose)
		{
			string connectionText = string.Empty;
			try
			{
				if (_connectInfo == null)
				{
					return new ResultInfo(SystemMessageId.ComPortMissing, new string[1] { cy.yq(-1704827029) }, true);
				}
				int sendTimeout = _connectInfo.GetIntSetting(InterfaceSettingIndex.SendTimeout, int.MinValue);
				int receiveTimeout = _connectInfo.GetIntSetting(InterfaceSettingIndex.ReceiveTimeout, int.MinValue);
				// The old link is closed before a new one is built, so a serial port or socket is
				// never held twice by the same instance.
				if (_modbus != null)
				{
					_modbus.Disconnect();
				}
				switch (ConnectionType)
				{
				case ConnectionTypes.TCP:
				{
					string ip = _connectInfo.GetStringSetting(InterfaceSettingIndex.IP);
					// Port 502 is the standard Modbus TCP port. It is used when setting key 2 is
					// absent.
					int port = 502;
					if (_connectInfo.Settings.ContainsKey(2))
					{
						port = _connectInfo.GetIntSetting(InterfaceSettingIndex.Port, int.MinValue);
					}
					connectionText = ip + cy.yq(-1704816481) + port;
					_modbus = new ConnectModbusTCP(ConnectInfo, ip, port, sendTimeout, receiveTimeout);
					ConnectModbusTCP tcp = (ConnectModbusTCP)_modbus;
					tcp.HandleTimeout = DisconnectAtTimeout;
					// The TCP link is set to reconnect itself before each I/O. HandleTimeout
					// follows DisconnectAtTimeout, so the flag must be set before Connect to take
					// effect.
					tcp.ReconnectBeforeIO = true;
					break;
				}
				case ConnectionTypes.RTU:
				{
					string comPort = _connectInfo.GetStringSetting(InterfaceSettingIndex.COM);
					StopBits stopBits = StopBits.One;
					int baudRate = _connectInfo.GetIntSetting(InterfaceSettingIndex.BaudRate, 9600);
					// Enum.Parse throws if the parity text is missing or not a Parity name. The
					// general catch then counts it as a failed connect and moves the backoff
					// forward.
					Parity parity = (Parity)Enum.Parse(typeof(Parity), _connectInfo.GetStringSetting(InterfaceSettingIndex.Parity), ignoreCase: true);
					// Stop bits default to One unless setting key 7 exists.
					if (_connectInfo.Settings.ContainsKey(7))
					{
						stopBits = (StopBits)Enum.Parse(typeof(StopBits), _connectInfo.GetStringSetting(InterfaceSettingIndex.StopBits), ignoreCase: true);
					}
					int dataBits = _connectInfo.GetIntSetting(InterfaceSettingIndex.DataBits, 8);
					int sleepTime = _connectInfo.GetIntSetting(InterfaceSettingIndex.SleepTime, 5);
					connectionText = comPort + cy.yq(-1704816489) + baudRate + cy.yq(-1704816489) + parity;
					_modbus = new ConnectModbusRTU(ConnectInfo, comPort, baudRate, dataBits, stopBits, parity, sleepTime, sendTimeout, receiveTimeout);
					if (_connectInfo.Schema != null && _connectInfo.Schema.ModbusSlaveManualRTS)
					{
						((ConnectModbusRTU)_modbus).ManualRTS = true;
					}
					break;
				}
				default:
					return new ResultInfo(SystemMessageId.ComPortMissing, new string[1] { cy.yq(-1704827143) }, true);
				}
				if (verbose)
				{
					LogMfc.Debug(cy.yq(-1704798145) + ConnectionType + cy.yq(-1704816489) + connectionText + cy.yq(-1704827199) + _connectRetries);
				}
				_modbus.Connect();
				Reconnected = _modbus.IsOpen();
				if (Reconnected)
				{
					if (Trace)
					{
						MsgMfc.SendTraceMessage(GlobalsMfc.Schema, cy.yq(-1704798145) + ConnectionType + cy.yq(-1704816489) + connectionText + cy.yq(-1704827079) + _connectRetries);
					}
					// After a successful connect the next attempt is pushed 30 s out and the retry
					// count goes back to zero. ReConnect only checks this time while the link is
					// down.
					_nextConnectTicks = DateTime.UtcNow.AddSeconds(30.0).Ticks;
					_connectRetries = 0;
					if (verbose)
					{
						LogMfc.Debug(cy.yq(-1704827113) + _connectInfo.DetailName + cy.yq(-1704827020));
					}
					// Start runs only when the link really opened. A Connect that returns without
					// opening leaves the processor stopped and reports OK.
					Start();
				}
				if (verbose)
				{
					LogMfc.Debug(cy.yq(-1704798145) + ConnectionType + cy.yq(-1704816489) + connectionText + cy.yq(-1704827033));
				}
			}
			catch (TimeoutException ex)
			{
				ConnectFailed(ex, connectionText);
				return new ResultInfo(SystemMessageId.ComPortMissing, new string[1] { cy.yq(-1704826954) + _connectRetries + cy.yq(-1704835443) + connectionText + cy.yq(-1704813158) + ex.Message + cy.yq(-1704819282) }, true);
			}
			catch (Exception ex2)
			{
				ConnectFailed(ex2, connectionText);
				MsgMfc.SendExceptionMessage(GlobalsMfc.Schema, cy.yq(-1704798145) + ConnectionType + cy.yq(-1704816489) + connectionText + cy.yq(-1704798168) + _connectRetries + cy.yq(-1704813158) + ex2.Message, ex2);
				return new ResultInfo(SystemMessageId.ComPortMissing, new string[1] { cy.yq(-1704798183) }, true);
			}
			return ResultInfo.OK;
		}

		protected virtual void Start()
		{
			LogMfc.Debug(cy.yq(-1704826991) + _connectInfo.DetailName);
			_processor.Start();
			_connectInfo.Start();
		}

		protected virtual void Stop()
		{
			LogMfc.Debug(cy.yq(-1704826890) + _connectInfo.DetailName);
			_connectInfo.Stop();
			_processor.Stop();
		}

		public bool IsConnected
		{
			get
			{
				if (_modbus != null)
				{
					return _modbus.IsOpen();
				}
				return false;
			}
		}

		public virtual ResultInfo Disconnect()
		{
			LogMfc.Debug(cy.yq(-1704826900) + _connectInfo.DetailName + cy.yq(-1704826932));
			// The processor is stopped before the link closes, so no queued command runs against a
			// closing link.
			Stop();
			DisconnectInternal(verbose: false);
			return ResultInfo.OK;
		}

		private void DisconnectInternal(bool verbose)
		{
			if (_modbus != null)
			{
				if (verbose)
				{
					LogMfc.Debug(cy.yq(-1704822736) + _connectInfo.DetailName + cy.yq(-1704822758));
				}
				_modbus.Disconnect();
			}
			if (verbose)
			{
				LogMfc.Debug(cy.yq(-1704822736) + _connectInfo.DetailName + cy.yq(-1704822671));
			}
		}

		public virtual ResultInfo ReConnect()
		{
			try
			{
				if (!IsConnected)
				{
					// While inside the backoff window, ReConnect returns ConnectSkipped and does
					// not touch the link.
					if (DateTime.UtcNow.Ticks < _nextConnectTicks)
					{
						return new ResultInfo(SystemMessageId.ConnectSkipped, new string[1] { _connectInfo.DetailName }, true);
					}
					LogMfc.Debug(cy.yq(-1704822683) + _connectInfo.DetailName);
					// Errors while closing a dead link are ignored so that the reconnect attempt
					// still runs.
					try
					{
						DisconnectInternal(verbose: true);
					}
					catch
					{
					}
					return ConnectInternal(verbose: true);
				}
				return ResultInfo.OK;
			}
			catch (Exception exception)
			{
				return new ResultInfo(exception, cy.yq(-1704809725) + _connectInfo.DetailName);
			}
		}

		public CommunicationInterface ConnectInfo
		{
			get
			{
				return _connectInfo;
			}
			set
			{
				_connectInfo = value;
			}
		}

		public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
		{
			ResultInfo resultInfo = ResultInfo.OK;
			try
			{
				if (oConnectInfo == null)
				{
					return new ResultInfo(SystemMessageId.CantConnect, new string[1] { cy.yq(-1704813147) }, true);
				}
				_connectInfo = oConnectInfo;
				LogMfc.Debug(cy.yq(-1704822714) + _connectInfo.DetailName + cy.yq(-1704822618));
				DisconnectInternal(verbose: true);
				LogMfc.Debug(cy.yq(-1704822714) + _connectInfo.DetailName + cy.yq(-1704822637));
				return ResultInfo.Add(resultInfo, ConnectInternal(verbose: true));
			}
			catch (Exception exception)
			{
				return ResultInfo.Add(resultInfo, new ResultInfo(exception, cy.yq(-1704809614) + oConnectInfo.DetailName));
			}
		}

		public virtual ResultInfo InitializeModul(AnyModulMfc modul)
		{
			return ResultInfo.OK;
		}

		public virtual ResultInfo UnInitializeModul(AnyModulMfc modul)
		{
			return ResultInfo.OK;
		}

		public virtual ResultInfo SetPortValue(BasicPortBaseMfc port)
		{
			return SetPortValue(port, port.Current);
		}

		public virtual ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
		{
			return EnqueueSetCommand(connector, SetPortValueBase);
		}

		protected ResultInfo EnqueueSetCommand(PortConnector connector, ConnectorFunctionDelegate function)
		{
			// The set function runs directly first if no set item is queued. It is queued only
			// when the result cannot continue, so a failed write is retried by the processor.
			if (connector.SetCommandItem == null || !connector.SetCommandItem.IsInQueue)
			{
				ResultInfo resultInfo = function(connector);
				if (resultInfo.CanContinue)
				{
					return resultInfo;
				}
				// One CommandItem is reused per connector. An existing item keeps its old
				// LastResultInfo and function, and the mismatch below is only logged.
				if (connector.SetCommandItem == null)
				{
					connector.SetCommandItem = new CommandItem
					{
						ConnectorFunction = function,
						PortConnector = connector,
						SetPortValue = true,
						LastResultInfo = resultInfo
					};
				}
			}
			if (connector.SetCommandItem.ConnectorFunction != function)
			{
				LogMfc.Debug(cy.yq(-1704822653) + connector.Port.Name + cy.yq(-1704802440) + connector.Port.MAddress + cy.yq(-1704802473) + connector.Port.PortType + cy.yq(-1704802470) + ((BasicPortBaseMfc)connector.Port).Modul.ModulType);
			}
			// A connector is never in the queue twice. The caller gets the last result stored on
			// the item, which may be from an earlier run.
			if (!connector.SetCommandItem.IsInQueue)
			{
				_itemQueue.Enqueue(connector.SetCommandItem);
			}
			// When the direct call failed and an item already existed, its LastResultInfo is not
			// updated here, so the returned result may be older than this failure.
			return connector.SetCommandItem.LastResultInfo;
		}

		protected virtual ResultInfo SetPortValueBase(PortConnector connector)
		{
			try
			{
				BasicPortBaseMfc port = (BasicPortBaseMfc)connector.Port;
				if (connector.Port.Trace)
				{
					LogMfc.Debug(cy.yq(-1704822569) + connector.Port.Name + cy.yq(-1704802440) + connector.Port.MAddress + cy.yq(-1704802473) + connector.Port.PortType + cy.yq(-1704802470) + ((BasicPortBaseMfc)connector.Port).Modul.ModulType);
				}
				IModbusPortConfig portConfig = (IModbusPortConfig)port;
				int configIndex = 0;
				if (connector.Port is ModbusPortMfc)
				{
					// Connector IDs on ModbusPortMfc start at 32, so ConID 32 maps to config item
					// 0.
					configIndex = connector.ConID - 32;
				}
				ModbusPortConfigItem config = portConfig.ModbusConfig.Items[configIndex];
				// A FunctionWrite of zero means the item has no write function, and the write is
				// skipped with OK.
				if ((byte)config.FunctionWrite > 0)
				{
					// For a multi-register write, every assigned connector must have a value. If
					// any is empty, nothing is written and OK is returned.
					if (config.MultiConfigs.Count > 0)
					{
						int registerCount = 0;
						for (int i = 0; i < config.MultiConfigs.Count; i++)
						{
							ModbusPortConfigItem multiConfig = config.MultiConfigs[i];
							DoubleN value = multiConfig.AssignedConnector.Value;
							if (!value.HasValue)
							{
								if (Trace)
								{
									LogMfc.Debug(string.Format(cy.yq(-1704822479), port.Modul.Address, multiConfig.Name, multiConfig.RegisterID, multiConfig.FunctionWrite, ConnectInfo.Name));
								}
								return ResultInfo.OK;
							}
							// The register count is the sum of Quantity over all parts.
							// FillRegisters must advance the index by the same number of words for
							// each part, or the array is left short or overrun.
							registerCount += config.MultiConfigs[i].Quantity;
						}
						ushort[] registers = new ushort[registerCount];
						ushort registerIndex = 0;
						for (ushort multiIndex = 0; multiIndex < config.MultiConfigs.Count; multiIndex++)
						{
							ModbusPortConfigItem multiConfig = config.MultiConfigs[multiIndex];
							PortConnector assignedConnector = multiConfig.AssignedConnector;
							DoubleN value = assignedConnector.Value;
							if (value.HasValue)
							{
								double modbusValue = ConvertDoubleNToModbusValue(assignedConnector.Value, multiConfig, assignedConnector, port);
								registerIndex = FillRegisters(registers, registerIndex, modbusValue, multiConfig, assignedConnector, port);
							}
						}
						// The connection lock and the port lock are held only around the bus call,
						// not while values are converted.
						MonitorExt.Enter2(ConnectInfo.LockObject, port);
						try
						{
							try
							{
								if (_modbus.WriteMultiRegister((byte)port.Modul.Address, config.RegisterID, registers, port.Trace))
								{
									// After a successful write, the multi parts are cleared, so
									// this group write happens once.
									config.MultiConfigs.Clear();
									return ResultInfo.OK;
								}
							}
							catch (TimeoutException)
							{
								LogMfc.Debug(string.Format(cy.yq(-1704822463), port.Modul.Address, config.Name, config.RegisterID, config.FunctionWrite, ConnectInfo.Name));
							}
							catch (Exception)
							{
							}
						}
						finally
						{
							MonitorExt.Exit2(ConnectInfo.LockObject, port);
						}
						return new ResultInfo(SystemMessageId.ComPortCommandError, new string[1] { cy.yq(-1704822290) + config.RegisterID + cy.yq(-1704809500) + port.Modul.Address + cy.yq(-1704822331) + ConnectInfo.Name }, true);
					}
					DoubleN connectorValue = connector.Value;
					if (connectorValue.HasValue)
					{
						double writeValue = ConvertDoubleNToModbusValue(connector.Value, config, connector, port);
						MonitorExt.Enter2(ConnectInfo.LockObject, port);
						try
						{
							try
							{
								if (_modbus.Write((byte)port.Modul.Address, config, writeValue, port.Trace))
								{
									// port comes from a cast that throws on a wrong type, so it is
									// not null here. PinValue is only updated after the device
									// accepted the write.
									if (port != null)
									{
										port.Current.PinValue = writeValue;
									}
									return ResultInfo.OK;
								}
							}
							catch (TimeoutException)
							{
								LogMfc.Debug(string.Format(cy.yq(-1704822326), port.Modul.Address, config.Name, config.RegisterID, config.FunctionWrite, ConnectInfo.Name));
							}
							catch (Exception)
							{
							}
						}
						finally
						{
							MonitorExt.Exit2(ConnectInfo.LockObject, port);
						}
						return new ResultInfo(SystemMessageId.ComPortCommandError, new string[1] { cy.yq(-1704822290) + config.RegisterID + cy.yq(-1704809500) + port.Modul.Address + cy.yq(-1704822331) + ConnectInfo.Name }, true);
					}
				}
				return ResultInfo.OK;
			}
			catch (Exception exception)
			{
				return new ResultInfo(exception, cy.yq(-1704822164) + ConnectInfo.Name);
			}
		}

		private ushort FillRegisters(ushort[] registers, ushort index, double value, ModbusPortConfigItem config, PortConnector connector, BasicPortBaseMfc port)
		{
			byte[] bytes;
			switch (config.FunctionWrite)
			{
			case WriteFunctions.F5_Write_Coil:
			case WriteFunctions.F6_Write_Single_Register:
			{
				// Negative values are cast through short to their two's complement. For example,
				// -1 becomes 0xFFFF, while 70000 wraps when cast to ushort.
				ushort word = ((value < 0.0) ? ((ushort)(short)value) : ((ushort)value));
				registers[index] = word;
				index++;
				return index;
			}
			case WriteFunctions.F15_Force_Multiple_Coils:
			{
				bytes = null;
				if (config.Signed)
				{
					bytes = BitConverter.GetBytes((short)value);
				}
				else
				{
					bytes = BitConverter.GetBytes((ushort)value);
				}
				// Only the low byte of the value goes into the register for coils. For example,
				// 0x0101 gives 0x01.
				registers[index] = bytes[0];
				index++;
				return index;
			}
			case WriteFunctions.F16_Write_Multiple_Registers:
			{
				ushort[] words = null;
				bytes = null;
				switch (config.DataType)
				{
				case DataTypes.Register:
				{
					if (config.Signed)
					{
						bytes = BitConverter.GetBytes((short)value);
					}
					else
					{
						bytes = BitConverter.GetBytes((ushort)value);
					}
					// BitConverter returns the bytes little-endian on the usual platforms. The two
					// "Low_Byte" orders swap them, so 0x1234 gives bytes 34 12 and the word
					// 0x3412. The two "High_Byte" orders keep 0x1234.
					switch (config.ByteOrder)
					{
					case ByteOrders.Low_Reg_Low_Byte:
					case ByteOrders.Oblerio:
						words = new ushort[1] { (ushort)(bytes[0] * 256 + bytes[1]) };
						break;
					case ByteOrders.High_Reg_Low_Byte:
						words = new ushort[1] { (ushort)(bytes[0] * 256 + bytes[1]) };
						break;
					case ByteOrders.Low_Reg_High_Byte:
						words = new ushort[1] { (ushort)(bytes[1] * 256 + bytes[0]) };
						break;
					case ByteOrders.High_Reg_High_Byte:
						words = new ushort[1] { (ushort)(bytes[1] * 256 + bytes[0]) };
						break;
					}
					// A ByteOrder outside the four cases leaves words null, and this line then
					// throws.
					registers[index] = words[0];
					index++;
					return index;
				}
				case DataTypes.Integer:
				{
					if (config.Signed)
					{
						bytes = BitConverter.GetBytes((int)value);
					}
					else
					{
						bytes = BitConverter.GetBytes((uint)value);
					}
					// For 32-bit values, the Low_Reg orders put the low word first and High_Reg
					// puts it last. For example, 0x11223344 in Low_Reg_High_Byte gives 0x3344,
					// 0x1122, and in High_Reg_High_Byte gives 0x1122, 0x3344.
					switch (config.ByteOrder)
					{
					case ByteOrders.Low_Reg_Low_Byte:
					case ByteOrders.Oblerio:
						words = new ushort[2]
						{
							(ushort)(bytes[0] * 256 + bytes[1]),
							(ushort)(bytes[2] * 256 + bytes[3])
						};
						break;
					case ByteOrders.High_Reg_Low_Byte:
						words = new ushort[2]
						{
							(ushort)(bytes[2] * 256 + bytes[3]),
							(ushort)(bytes[0] * 256 + bytes[1])
						};
						break;
					case ByteOrders.Low_Reg_High_Byte:
						words = new ushort[2]
						{
							(ushort)(bytes[1] * 256 + bytes[0]),
							(ushort)(bytes[3] * 256 + bytes[2])
						};
						break;
					case ByteOrders.High_Reg_High_Byte:
						words = new ushort[2]
						{
							(ushort)(bytes[3] * 256 + bytes[2]),
							(ushort)(bytes[1] * 256 + bytes[0])
						};
						break;
					}
					registers[index] = words[0];
					registers[index + 1] = words[1];
					index += 2;
					return index;
				}
				case DataTypes.Float:
				{
					bytes = BitConverter.GetBytes((float)value);
					switch (config.ByteOrder)
					{
					case ByteOrders.Low_Reg_Low_Byte:
					case ByteOrders.Oblerio:
						words = new ushort[2]
						{
							(ushort)(bytes[0] * 256 + bytes[1]),
							(ushort)(bytes[2] * 256 + bytes[3])
						};
						break;
					case ByteOrders.High_Reg_Low_Byte:
						words = new ushort[2]
						{
							(ushort)(bytes[2] * 256 + bytes[3]),
							(ushort)(bytes[0] * 256 + bytes[1])
						};
						break;
					case ByteOrders.Low_Reg_High_Byte:
						words = new ushort[2]
						{
							(ushort)(bytes[1] * 256 + bytes[0]),
							(ushort)(bytes[3] * 256 + bytes[2])
						};
						break;
					case ByteOrders.High_Reg_High_Byte:
						words = new ushort[2]
						{
							(ushort)(bytes[3] * 256 + bytes[2]),
							(ushort)(bytes[1] * 256 + bytes[0])
						};
						break;
					}
					registers[index] = words[0];
					registers[index + 1] = words[1];
					index += 2;
					return index;
				}
				case DataTypes.Integer64:
				{
					if (config.Signed)
					{
						bytes = BitConverter.GetBytes((long)value);
					}
					else
					{
						bytes = BitConverter.GetBytes((ulong)value);
					}
					// The 64-bit orders follow the same pattern over four words. The High_Reg
					// orders reverse the word order.
					switch (config.ByteOrder)
					{
					case ByteOrders.Low_Reg_Low_Byte:
					case ByteOrders.Oblerio:
						words = new ushort[4]
						{
							(ushort)(bytes[0] * 256 + bytes[1]),
							(ushort)(bytes[2] * 256 + bytes[3]),
							(ushort)(bytes[4] * 256 + bytes[5]),
							(ushort)(bytes[6] * 256 + bytes[7])
						};
						break;
					case ByteOrders.High_Reg_Low_Byte:
						words = new ushort[4]
						{
							(ushort)(bytes[6] * 256 + bytes[7]),
							(ushort)(bytes[4] * 256 + bytes[5]),
							(ushort)(bytes[2] * 256 + bytes[3]),
							(ushort)(bytes[0] * 256 + bytes[1])
						};
						break;
					case ByteOrders.Low_Reg_High_Byte:
						words = new ushort[4]
						{
							(ushort)(bytes[1] * 256 + bytes[0]),
							(ushort)(bytes[3] * 256 + bytes[2]),
							(ushort)(bytes[5] * 256 + bytes[4]),
							(ushort)(bytes[7] * 256 + bytes[6])
						};
						break;
					case ByteOrders.High_Reg_High_Byte:
						words = new ushort[4]
						{
							(ushort)(bytes[7] * 256 + bytes[6]),
							(ushort)(bytes[5] * 256 + bytes[4]),
							(ushort)(bytes[3] * 256 + bytes[2]),
							(ushort)(bytes[1] * 256 + bytes[0])
						};
						break;
					}
					registers[index] = words[0];
					registers[index + 1] = words[1];
					registers[index + 2] = words[2];
					registers[index + 3] = words[3];
					index += 4;
					return index;
				}
				case DataTypes.Float64:
				{
					bytes = BitConverter.GetBytes(value);
					switch (config.ByteOrder)
					{
					case ByteOrders.Low_Reg_Low_Byte:
					case ByteOrders.Oblerio:
						words = new ushort[4]
						{
							(ushort)(bytes[0] * 256 + bytes[1]),
							(ushort)(bytes[2] * 256 + bytes[3]),
							(ushort)(bytes[4] * 256 + bytes[5]),
							(ushort)(bytes[6] * 256 + bytes[7])
						};
						break;
					case ByteOrders.High_Reg_Low_Byte:
						words = new ushort[4]
						{
							(ushort)(bytes[6] * 256 + bytes[7]),
							(ushort)(bytes[4] * 256 + bytes[5]),
							(ushort)(bytes[2] * 256 + bytes[3]),
							(ushort)(bytes[0] * 256 + bytes[1])
						};
						break;
					case ByteOrders.Low_Reg_High_Byte:
						words = new ushort[4]
						{
							(ushort)(bytes[1] * 256 + bytes[0]),
							(ushort)(bytes[3] * 256 + bytes[2]),
							(ushort)(bytes[5] * 256 + bytes[4]),
							(ushort)(bytes[7] * 256 + bytes[6])
						};
						break;
					case ByteOrders.High_Reg_High_Byte:
						words = new ushort[4]
						{
							(ushort)(bytes[7] * 256 + bytes[6]),
							(ushort)(bytes[5] * 256 + bytes[4]),
							(ushort)(bytes[3] * 256 + bytes[2]),
							(ushort)(bytes[1] * 256 + bytes[0])
						};
						break;
					}
					registers[index] = words[0];
					registers[index + 1] = words[1];
					registers[index + 2] = words[2];
					registers[index + 3] = words[3];
					index += 4;
					return index;
				}
				// Unknown data types or write functions return the index unchanged, so that part
				// takes up no registers.
				default:
					return index;
				}
			}
			default:
				return index;
			}
		}

		protected ResultInfo EnqueueGetCommand(PortConnector connector, ConnectorFunctionDelegate function)
		{
			if (connector.GetCommandItem == null)
			{
				connector.GetCommandItem = new CommandItem
				{
					ConnectorFunction = function,
					PortConnector = connector,
					SetPortValue = false
				};
			}
			if (!connector.GetCommandItem.IsInQueue)
			{
				_itemQueue.Enqueue(connector.GetCommandItem);
			}
			else
			{
				// A get item that is already queued is not added again. The short sleep slows
				// callers that poll in a tight loop.
				Thread.Sleep(2);
			}
			return connector.GetCommandItem.LastResultInfo;
		}

		public virtual ResultInfo GetPortValue(BasicPortBaseMfc port)
		{
			return GetPortValue(port, port.Current);
		}

		public virtual ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
		{
			return EnqueueGetCommand(connector, GetPortValueBase);
		}

		protected virtual ResultInfo GetPortValueBase(PortConnector connector)
		{
			try
			{
				BasicPortBaseMfc port = (BasicPortBaseMfc)connector.Port;
				IModbusPortConfig portConfig = (IModbusPortConfig)port;
				int configIndex = 0;
				ModbusPortConfigItem config = null;
				// Here the ConID offset is always applied, unlike the set path, so non-Modbus
				// ports with ConID below 32 get a negative index.
				configIndex = connector.ConID - 32;
				if (port is ModbusPortMfc)
				{
					config = ((ModbusPortMfc.ModbusPortConnector)connector).Config;
				}
				else
				{
					config = portConfig.ModbusConfig.Items[configIndex];
				}
				if ((byte)config.FunctionRead > 0)
				{
					try
					{
						if (config.MultiConfigs.Count > 0)
						{
							DoubleN[] values;
							int count;
							MonitorExt.Enter2(ConnectInfo.LockObject, port);
							try
							{
								values = _modbus.ReadMulti((byte)port.Modul.Address, config, Trace || port.Trace);
								count = values.Length;
								// Only as many values are applied as there are both values read
								// and configured parts.
								if (count > config.MultiConfigs.Count)
								{
									count = config.MultiConfigs.Count;
								}
							}
							finally
							{
								MonitorExt.Exit2(ConnectInfo.LockObject, port);
							}
							for (ushort i = 0; i < count; i++)
							{
								ModbusPortConfigItem multiConfig = config.MultiConfigs[i];
								PortConnector assignedConnector = multiConfig.AssignedConnector;
								DoubleN readValue = values[i];
								// Values in a multi read get no calibration offset. Single reads
								// add the port's calibration value.
								ApplyReadValue(readValue, multiConfig, assignedConnector, port, (DoubleN)null);
							}
						}
						else
						{
							MonitorExt.Enter2(ConnectInfo.LockObject, port);
							try
							{
								DoubleN singleValue = _modbus.Read((byte)port.Modul.Address, config, Trace || port.Trace);
								DoubleN kalibri = port.GetKalibri();
								ApplyReadValue(singleValue, config, connector, port, kalibri);
							}
							finally
							{
								MonitorExt.Exit2(ConnectInfo.LockObject, port);
							}
						}
						return ResultInfo.OK;
					}
					catch (TimeoutException)
					{
						LogMfc.Debug(string.Format(cy.yq(-1704822184), port.Modul.Address, config.Name, config.RegisterID, config.FunctionRead));
						// Timeout and CRC errors null the connector only after more than two
						// connect retries, so short glitches keep the last value.
						if (ConnectRetries > 2)
						{
							connector.SetValueFromPin(NullReasons.Timeout, sendMessage: true);
						}
						return new ResultInfo(SystemMessageId.ComPortCommandError, new string[1] { cy.yq(-1704822029) + config.RegisterID + cy.yq(-1704809500) + port.Modul.Address }, true);
					}
					catch (CRCException)
					{
						LogMfc.Debug(string.Format(cy.yq(-1704822052), port.Modul.Address, config.Name, config.RegisterID, config.FunctionRead));
						if (ConnectRetries > 2)
						{
							connector.SetValueFromPin(NullReasons.Timeout, sendMessage: true);
						}
						return new ResultInfo(SystemMessageId.ComPortCommandError, new string[1] { cy.yq(-1704821899) + config.RegisterID + cy.yq(-1704809500) + port.Modul.Address }, true);
					}
				}
				if (Trace || port.Trace)
				{
					LogMfc.Debug(cy.yq(-1704821936));
				}
				return ResultInfo.OK;
			}
			catch (Exception exception)
			{
				return new ResultInfo(exception, cy.yq(-1704809283));
			}
		}

		private void ApplyReadValue(DoubleN value, ModbusPortConfigItem config, PortConnector connector, BasicPortBaseMfc port, DoubleN kalibricValue)
		{
			DoubleN converted = ConvertModbusValueToDoubleN(value, config, connector, port);
			if (port.Trace)
			{
				LogMfc.Debug(string.Format(cy.yq(-1704821847), port.Modul.Address, config.RegisterID, config.FunctionRead, value, connector.Min, connector.Max, converted));
			}
			// The calibration offset is added after the divisor is applied, so it is in
			// engineering units.
			if (kalibricValue != (DoubleN)null && kalibricValue.HasValue)
			{
				converted += kalibricValue.Value;
			}
			// Values outside the connector's Min..Max are replaced by an Error_OutOfRange null,
			// not clamped.
			if (converted > connector.Max || converted < connector.Min)
			{
				connector.SetValueFromPin(NullReasons.Error_OutOfRange, port.ReadBeforeWrite);
			}
			else
			{
				connector.SetValueFromPin(converted, port.ReadBeforeWrite, acceptValue: true);
			}
		}

		public ResultInfo Initialize(SchemaMfc schema)
		{
			LogMfc.Debug(string.Format(cy.yq(-1704821816), cu.yb()));
			LogMfc.Debug(string.Format(cy.yq(-1704821718), cu.gng(), cu.yc()));
			string comPort = _connectInfo.GetStringSetting(InterfaceSettingIndex.COM);
			try
			{
				CreateIndexes(_connectInfo);
			}
			catch (Exception ex)
			{
				LogMfc.Debug(cy.yq(-1704821648) + comPort + cy.yq(-1704809678) + ex.Message);
			}
			return ResultInfo.OK;
		}

		public virtual void CreateIndexes(CommunicationInterface interf)
		{
		}

		protected virtual double ConvertDoubleNToModbusValue(DoubleN value, ModbusPortConfigItem config, PortConnector connector, BasicPortBaseMfc port)
		{
			// The divisor scales the value up before writing. For example, 21.5 with divisor 10
			// gives 215. Reads divide by the same divisor.
			return value.Value * config.Divisor;
		}

		protected virtual double ConvertDoubleNToModbusValue(DoubleN value, PortConnector connector)
		{
			switch (connector.ValueType)
			{
			case PortConnectorValueTypes.Boolean:
				if (!(value > 0.0))
				{
					return 0.0;
				}
				return 1.0;
			case PortConnectorValueTypes.Number:
				// For example, 2 decimal places turns 1.23 into 123.
				return value.Value * Math.Pow(10.0, connector.DecimalPlaces);
			default:
				return value.Value;
			}
		}

		protected virtual DoubleN ConvertModbusValueToDoubleN(DoubleN value, ModbusPortConfigItem config, PortConnector connector, BasicPortBaseMfc port)
		{
			return value / config.Divisor;
		}

		protected virtual DoubleN ConvertModbusValueToDoubleN(DoubleN value, PortConnector connector)
		{
			switch (connector.ValueType)
			{
			case PortConnectorValueTypes.Boolean:
				// On read, a Boolean true becomes 100 and not 1.
				return (value > 0.0) ? 100 : 0;
			case PortConnectorValueTypes.Number:
				return value / Math.Pow(10.0, connector.DecimalPlaces);
			default:
				return value;
			}
		}

		public virtual ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress)
		{
			throw new NotSupportedException();
		}

		public virtual ResultInfo ResetModul(ulong iAddress)
		{
			throw new NotSupportedException();
		}

		public virtual ResultInfo GetModulType(int timeout, ulong iAddress, out int iFutusType, out string strFirmware, out string strFullFirmware)
		{
			throw new NotSupportedException();
		}

		public virtual ResultInfo GetFirstModulType(int timeout, out ulong iAddress, out int iFutusType, out string strFirmware, out string strFullFirmware)
		{
			throw new NotSupportedException();
		}

		public virtual string[] GetAllModules()
		{
			// This returns 125 empty slots, one per possible device address.
			return new string[125];
		}

		public virtual ResultInfo SetPortConfig(BasicPortBaseMfc port)
		{
			try
			{
				if (port.PortType == PortTypes.OblerioRBG)
				{
					_ = ((IModbusPortConfig)port).ModbusConfig.Items[0];
					// The value read from input register 12 is XORed with 0xAFDE and written to
					// register 38. Any failure returns InitializePortError.
					int key = (int)_modbus.Read((byte)port.Modul.Address, 12, ReadFunctions.F4_Read_Input_Registers, 1, port.Trace, DataTypes.Register).Value ^ 0xAFDE;
					bool responseOK;
					if (!_modbus.WriteRegister((byte)port.Modul.Address, 38, (ushort)key, port.Trace, out responseOK))
					{
						return new ResultInfo(SystemMessageId.InitializePortError, new string[1] { cy.yq(-1704821666) });
					}
				}
			}
			catch (Exception)
			{
				return new ResultInfo(SystemMessageId.InitializePortError, new string[1] { cy.yq(-1704821666) });
			}
			return ResultInfo.OK;
		}

		public virtual ResultInfo GetPortConfig(BasicPortBaseMfc port)
		{
			return ResultInfo.OK;
		}

		public virtual ResultInfo SetPortMode(KombiPortBaseMfc port)
		{
			return ResultInfo.OK;
		}

		public virtual ResultInfo GetPortMode(KombiPortBaseMfc port)
		{
			return ResultInfo.OK;
		}
	}
}
