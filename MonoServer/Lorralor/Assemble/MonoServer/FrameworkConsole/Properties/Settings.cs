using System.Configuration;

namespace Lorralor.Assemble.MonoServer.FrameworkConsole.Properties
{
    /// <summary>
    /// The runtime's settings, read from the applicationSettings section of MonoServer.dll.config
    /// (shipped with these defaults).
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool Trace => (bool)this[nameof(Trace)];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool PerformanceCounting => (bool)this[nameof(PerformanceCounting)];

        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool ActivateWatchdog => (bool)this[nameof(ActivateWatchdog)];

        /// <summary>The flash folder (schema, config pack, visualisation, network config).</summary>
        [ApplicationScopedSetting, DefaultSettingValue("Data")]
        public string DataDir => (string)this[nameof(DataDir)];

        [ApplicationScopedSetting, DefaultSettingValue("DataBackup")]
        public string DataBackupDir => (string)this[nameof(DataBackupDir)];

        /// <summary>Name of the controller; its prefix selects the controller type.</summary>
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string Controller => (string)this[nameof(Controller)];

        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool SendStatisticAtRestart => (bool)this[nameof(SendStatisticAtRestart)];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool ManualRTS => (bool)this[nameof(ManualRTS)];

        /// <summary>TCP port of the engineering-tool server.</summary>
        [ApplicationScopedSetting, DefaultSettingValue("50000")]
        public int Port => (int)this[nameof(Port)];

        [ApplicationScopedSetting, DefaultSettingValue("1")]
        public uint ServerPollingInterval => (uint)this[nameof(ServerPollingInterval)];

        [ApplicationScopedSetting, DefaultSettingValue("http://127.0.0.1:50080/OrderService.svc")]
        public string OrderServiceUrl => (string)this[nameof(OrderServiceUrl)];

        /// <summary>Host of the TLS check (port 443).</summary>
        [ApplicationScopedSetting, DefaultSettingValue("127.0.0.1")]
        public string TlsCheckHost => (string)this[nameof(TlsCheckHost)];

        /// <summary>Market price service of the Awattar ports (German and Austrian prices).</summary>
        [ApplicationScopedSetting, DefaultSettingValue("http://127.0.0.1:50081/v1/marketdata")]
        public string AwattarGermanUrl => (string)this[nameof(AwattarGermanUrl)];

        [ApplicationScopedSetting, DefaultSettingValue("http://127.0.0.1:50081/v1/marketdata")]
        public string AwattarAustrianUrl => (string)this[nameof(AwattarAustrianUrl)];

        /// <summary>
        /// True on the controller. False: the host is not managed, so network interfaces, the
        /// hostname and reboots are only logged (network changes still go to the config file).
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool ManageHost => (bool)this[nameof(ManageHost)];

        /// <summary>Folder of the PLC projects on a PLCnext controller (there /opt/plcnext/projects/).</summary>
        [ApplicationScopedSetting, DefaultSettingValue("PlcNextProjects/")]
        public string PlcNextProjectsDir => (string)this[nameof(PlcNextProjectsDir)];
    }
}
