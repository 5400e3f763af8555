using System.Collections.Generic;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.PHOENIX;
using Lorralor.Assemble.Model.Ports;

namespace Lorralor.Assemble.Model.Communication.Phoenix
{
	/// <summary>
	/// Driver of the AXL modules of a PLCnext controller. Its ports are read and written through
	/// the I/O buffers of the PLC runtime (PLCnextSystem), which FrameworkService starts on such a
	/// controller; Initialize writes the modules of the interface into the PLC's I/O configuration
	/// and restarts the runtime with it.
	/// </summary>
	public class PhoenixAxlComPort : IComPortMfc
	{
		public static PLCnextSystem PlcNextSystem;

		private readonly ushort interfaceID;

		public PhoenixAxlComPort(ushort interfaceID)
		{
			this.interfaceID = interfaceID;
		}

		public bool Trace
		{
			get { return PLCnextSystem.Trace; }
			set { PLCnextSystem.Trace = value; }
		}

		public bool IsConnected
		{
			get { return PlcNextSystem != null && PlcNextSystem.IsRunning; }
		}

		public CommunicationInterface ConnectInfo { get; set; }

		private ResultInfo CantConnect()
		{
			return new ResultInfo(SystemMessageId.CantConnect, new[] { GetType().Name, ConnectInfo == null ? string.Empty : ConnectInfo.DetailName });
		}

		public ResultInfo Connect()
		{
			return PlcNextSystem != null && PlcNextSystem.Start() ? ResultInfo.OK : CantConnect();
		}

		public ResultInfo Connect(CommunicationInterface oConnectInfo)
		{
			ConnectInfo = oConnectInfo;
			return Connect();
		}

		/// <summary>
		/// The PLC runtime belongs to the controller and keeps running.
		/// </summary>
		public ResultInfo Disconnect()
		{
			return ResultInfo.OK;
		}

		public ResultInfo ReConnect()
		{
			return Connect();
		}

		public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
		{
			return PlcNextSystem != null ? ResultInfo.OK : CantConnect();
		}

		public ResultInfo Initialize(SchemaMfc schema)
		{
			List<AnyModulMfc> modules = new List<AnyModulMfc>();
			foreach (AnyModulMfc modul in schema.ModulesMfc.Values)
			{
				if (modul.ConnectionObject != null && modul.ConnectionObject.ID == interfaceID)
				{
					modules.Add(modul);
				}
			}
			PLCnextSystem.InitializeAndLoad(modules.ToArray());
			return ResultInfo.OK;
		}

		public ResultInfo InitializeModul(AnyModulMfc modul)
		{
			PLCnextSystem.InitializeModul(modul);
			return ResultInfo.OK;
		}

		public ResultInfo UnInitializeModul(AnyModulMfc modul)
		{
			return ResultInfo.OK;
		}

		public ResultInfo SetPortValue(BasicPortBaseMfc port)
		{
			return PLCnextSystem.SetPortValue(port);
		}

		public ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
		{
			return PLCnextSystem.SetPortValue(port, connector);
		}

		public ResultInfo GetPortValue(BasicPortBaseMfc port)
		{
			return PLCnextSystem.GetPortValue(port);
		}

		public ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
		{
			return PLCnextSystem.GetPortValue(port, connector);
		}

		/// <summary>
		/// The pins' configuration is part of the I/O configuration written by Initialize.
		/// </summary>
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

		/// <summary>
		/// The AXL modules' addresses are their places on the bus: they can't be changed or
		/// queried.
		/// </summary>
		public ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress)
		{
			return new ResultInfo(SystemMessageId.ComPortCommandError, new[] { GetType().Name, "ChangeAddress" });
		}

		public ResultInfo ResetModul(ulong iAddress)
		{
			return new ResultInfo(SystemMessageId.ComPortCommandError, new[] { GetType().Name, "ResetModul" });
		}

		public ResultInfo GetModulType(int timeout, ulong iAddress, out int iFutusType, out string strFirmware, out string strFullFirmware)
		{
			iFutusType = 0;
			strFirmware = string.Empty;
			strFullFirmware = string.Empty;
			return new ResultInfo(SystemMessageId.ComPortCommandError, new[] { GetType().Name, "GetModulType" });
		}

		public ResultInfo GetFirstModulType(int timeout, out ulong iAddress, out int iFutusType, out string strFirmware, out string strFullFirmware)
		{
			iAddress = 0;
			return GetModulType(timeout, 0, out iFutusType, out strFirmware, out strFullFirmware);
		}
	}
}
