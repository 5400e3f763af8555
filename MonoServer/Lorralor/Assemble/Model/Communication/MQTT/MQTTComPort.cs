using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Velvodor.MQTTBase;

namespace Lorralor.Assemble.Model.Communication.MQTT
{
	/// <summary>
	/// Device types of an MQTT port, stored as its ConfigType.
	/// </summary>
	public enum MQTTPortTypes : byte
	{
		ShellyPro3EM,
		ShellyPlusPlug,
		ShellyPlug,
		EnergyRadar,
		SmartMeter,
		Timetable
	}

	public static class MQTTUtil
	{
		/// <summary>
		/// The MQTT single-level wildcard of a topic filter.
		/// </summary>
		public const string MosquittoSingleLevelWildcard = "+";
	}

	/// <summary>
	/// Driver of an MQTT interface: the broker connection its ports' device clients share.
	/// Settings: ID = client id, IP = broker, Port, Custom1 = user, Custom2 = password,
	/// Custom3 = certificate file (TLS), SendTimeout = connect timeout (s), ReceiveTimeout =
	/// heartbeat delay (s). The ports subscribe and publish themselves; polling does nothing.
	/// </summary>
	public class MQTTComPort : NoComPort, IComPortMfc
	{
		public MQTT_ConnectInfos MqttConnectInfos { get; private set; }

		public new bool IsConnected
		{
			get { return MqttConnectInfos != null && MqttConnectInfos.IsConnected; }
		}

		/// <summary>
		/// Registers the interface's connection with the device manager; the ports' devices
		/// connect it when they start.
		/// </summary>
		public new ResultInfo Connect()
		{
			if (ConnectInfo == null)
			{
				return CantConnect();
			}
			if (MqttConnectInfos == null || MqttConnectInfos.Connection == null)
			{
				string certificate = ConnectInfo.GetStringSetting(InterfaceSettingIndex.Custom3);
				MqttConnectInfos = MQTTDeviceManager.RegisterConnection(new MQTT_ConnectInfos
				{
					ClientId = ConnectInfo.GetConnectID(),
					BrokerUrl = ConnectInfo.GetStringSetting(InterfaceSettingIndex.IP),
					Port = ConnectInfo.GetIntSetting(InterfaceSettingIndex.Port, 0),
					UserName = ConnectInfo.GetStringSetting(InterfaceSettingIndex.Custom1),
					Password = ConnectInfo.GetStringSetting(InterfaceSettingIndex.Custom2),
					CertificateName = certificate,
					WithTLS = !string.IsNullOrEmpty(certificate),
					ControllerHasTLSSupport = !string.IsNullOrEmpty(certificate) && GlobalsMfc.ControllerHasTLSSupport,
					ConnectTimeout = ConnectInfo.GetIntSetting(InterfaceSettingIndex.SendTimeout, 10),
					HeartbeatDelay = ConnectInfo.GetIntSetting(InterfaceSettingIndex.ReceiveTimeout, 0),
					AllowPublishClientState = true
				});
			}
			if (Trace)
			{
				MsgMfc.SendTraceMessage(this, "MQTT " + MqttConnectInfos.BrokerUrl + ":" + MqttConnectInfos.Port + " " + MqttConnectInfos.StatusInfo);
			}
			return MqttConnectInfos.Connection != null ? ResultInfo.OK : CantConnect();
		}

		public new ResultInfo Connect(CommunicationInterface oConnectInfo)
		{
			ConnectInfo = oConnectInfo;
			return Connect();
		}

		/// <summary>
		/// Stops the broker connection; the ports' devices are stopped by the schema before.
		/// </summary>
		public new ResultInfo Disconnect()
		{
			if (MqttConnectInfos != null)
			{
				MQTTDeviceManager.DisposeConnection(MqttConnectInfos);
				MqttConnectInfos = null;
			}
			return ResultInfo.OK;
		}

		/// <summary>
		/// The device manager restarts a lost connection itself.
		/// </summary>
		public new ResultInfo ReConnect()
		{
			return MqttConnectInfos != null && MqttConnectInfos.Connection != null ? ResultInfo.OK : Connect();
		}

		public new ResultInfo CanConnect(CommunicationInterface oConnectInfo)
		{
			return ResultInfo.OK;
		}

		public new ResultInfo SetPortValue(BasicPortBaseMfc port)
		{
			return ResultInfo.OK;
		}

		public new ResultInfo SetPortValue(BasicPortBaseMfc port, PortConnector connector)
		{
			return ResultInfo.OK;
		}

		public new ResultInfo GetPortValue(BasicPortBaseMfc port)
		{
			return ResultInfo.OK;
		}

		public new ResultInfo GetPortValue(BasicPortBaseMfc port, PortConnector connector)
		{
			return ResultInfo.OK;
		}
	}
}
