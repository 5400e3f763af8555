using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;

namespace Lorralor.Assemble.Model.Communication
{
	/// <summary>
	/// Driver of an interface that cannot be reached: its serial device file is missing, or its
	/// driver is not part of this runtime. Every call reports that it cannot connect.
	/// </summary>
	public class NoComPort : IComPortMfc
	{
		public bool Trace { get; set; }

		public bool IsConnected
		{
			get { return false; }
		}

		public CommunicationInterface ConnectInfo { get; set; }

		/// <summary>
		/// Names the concrete driver class, so every subclass reports under its own name. The
		/// detail is empty until ConnectInfo is set.
		/// </summary>
		protected ResultInfo CantConnect()
		{
			return new ResultInfo(SystemMessageId.CantConnect, new[] { GetType().Name, ConnectInfo == null ? string.Empty : ConnectInfo.DetailName });
		}

		public ResultInfo Connect()
		{
			return CantConnect();
		}

		public ResultInfo Connect(CommunicationInterface oConnectInfo)
		{
			// The info is kept so that CantConnect and later calls can name the interface.
			ConnectInfo = oConnectInfo;
			return CantConnect();
		}

		/// <summary>
		/// Disconnect and the three initialize calls return OK. Only calls that would reach a
		/// device report CantConnect.
		/// </summary>
		public ResultInfo Disconnect()
		{
			return ResultInfo.OK;
		}

		public ResultInfo ReConnect()
		{
			return CantConnect();
		}

		public ResultInfo CanConnect(CommunicationInterface oConnectInfo)
		{
			return CantConnect();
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
			return CantConnect();
		}

		public ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
		{
			return CantConnect();
		}

		public ResultInfo GetPortValue(BasicPortBaseMfc port)
		{
			return CantConnect();
		}

		public ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
		{
			return CantConnect();
		}

		public ResultInfo SetPortConfig(BasicPortBaseMfc port)
		{
			return CantConnect();
		}

		public ResultInfo GetPortConfig(BasicPortBaseMfc port)
		{
			return CantConnect();
		}

		public ResultInfo SetPortMode(KombiPortBaseMfc port)
		{
			return CantConnect();
		}

		public ResultInfo GetPortMode(KombiPortBaseMfc port)
		{
			return CantConnect();
		}

		public ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress)
		{
			return CantConnect();
		}

		public ResultInfo ResetModul(ulong iAddress)
		{
			return CantConnect();
		}

		/// <summary>
		/// The out values are set before the failure result, so callers always get zero and empty
		/// strings.
		/// </summary>
		public ResultInfo GetModulType(int timeout, ulong iAddress, out int iFutusType, out string strFirmware, out string strFullFirmware)
		{
			iFutusType = 0;
			strFirmware = string.Empty;
			strFullFirmware = string.Empty;
			return CantConnect();
		}

		/// <summary>
		/// The returned address is 0. The probe itself also goes to address 0.
		/// </summary>
		public ResultInfo GetFirstModulType(int timeout, out ulong iAddress, out int iFutusType, out string strFirmware, out string strFullFirmware)
		{
			iAddress = 0;
			return GetModulType(timeout, 0, out iFutusType, out strFirmware, out strFullFirmware);
		}
	}
}
