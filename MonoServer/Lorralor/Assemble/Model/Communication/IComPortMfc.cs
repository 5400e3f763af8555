using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;

namespace Lorralor.Assemble.Model.Communication
{
	/// <summary>
	/// The driver of a communication interface: connects to the device, reads and writes the
	/// values of the hardware ports of its modules.
	/// </summary>
	public interface IComPortMfc
	{
		bool Trace { get; set; }

		bool IsConnected { get; }

		CommunicationInterface ConnectInfo { get; set; }

		ResultInfo Connect();

		ResultInfo Connect(CommunicationInterface oConnectInfo);

		ResultInfo Disconnect();

		ResultInfo ReConnect();

		ResultInfo CanConnect(CommunicationInterface oConnectInfo);

		/// <summary>
		/// Initialize works on the whole schema, while InitializeModul and UnInitializeModul work
		/// on a single module.
		/// </summary>
		ResultInfo Initialize(SchemaMfc schema);

		ResultInfo InitializeModul(AnyModulMfc modul);

		ResultInfo UnInitializeModul(AnyModulMfc modul);

		ResultInfo SetPortValue(BasicPortBaseMfc port);

		ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector);

		ResultInfo GetPortValue(BasicPortBaseMfc port);

		ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector);

		ResultInfo SetPortConfig(BasicPortBaseMfc port);

		ResultInfo GetPortConfig(BasicPortBaseMfc port);

		/// <summary>
		/// The mode calls take a KombiPortBaseMfc. The value and config calls accept any
		/// BasicPortBaseMfc.
		/// </summary>
		ResultInfo SetPortMode(KombiPortBaseMfc port);

		ResultInfo GetPortMode(KombiPortBaseMfc port);

		ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress);

		ResultInfo ResetModul(ulong iAddress);

		ResultInfo GetModulType(int timeout, ulong iAddress, out int iFutusType, out string strFirmware, out string strFullFirmware);

		/// <summary>
		/// Unlike in GetModulType, the address here is an output and names the module that
		/// answered.
		/// </summary>
		ResultInfo GetFirstModulType(int timeout, out ulong iAddress, out int iFutusType, out string strFirmware, out string strFullFirmware);
	}
}
