using System.Runtime.Serialization;

namespace Velvodor.OCPP16.Enums
{
    // Enumerations of OCPP 1.6J; the member name or its EnumMember value is the text on the wire.
    // Members marked "no wire value" are used by the library only.

    public enum Measurands
    {
        /// <summary>
        /// Members without EnumMember, such as Frequency or RPM, go on the wire by name, so
        /// renaming them changes the wire text.
        /// </summary>
        [EnumMember(Value = "Current.Export")] CurrentExport,
        [EnumMember(Value = "Current.Import")] CurrentImport,
        [EnumMember(Value = "Current.Offered")] CurrentOffered,
        [EnumMember(Value = "Energy.Active.Export.Register")] EnergyActiveExportRegister,
        [EnumMember(Value = "Energy.Active.Import.Register")] EnergyActiveImportRegister,
        [EnumMember(Value = "Energy.Reactive.Export.Register")] EnergyReactiveExportRegister,
        [EnumMember(Value = "Energy.Reactive.Import.Register")] EnergyReactiveImportRegister,
        [EnumMember(Value = "Energy.Active.Export.Interval")] EnergyActiveExportInterval,
        [EnumMember(Value = "Energy.Active.Import.Interval")] EnergyActiveImportInterval,
        [EnumMember(Value = "Energy.Reactive.Export.Interval")] EnergyReactiveExportInterval,
        [EnumMember(Value = "Energy.Reactive.Import.Interval")] EnergyReactiveImportInterval,
        Frequency,
        [EnumMember(Value = "Power.Active.Export")] PowerActiveExport,
        [EnumMember(Value = "Power.Active.Import")] PowerActiveImport,
        [EnumMember(Value = "Power.Factor")] PowerFactor,
        [EnumMember(Value = "Power.Offered")] PowerOffered,
        [EnumMember(Value = "Power.Reactive.Export")] PowerReactiveExport,
        [EnumMember(Value = "Power.Reactive.Import")] PowerReactiveImport,
        RPM,
        SoC,
        Temperature,
        Voltage,
        Status // no wire value
    }

    /// <summary>
    /// Short names of the measurands read by the charge point port.
    /// </summary>
    public static class Measurand
    {
        /// <summary>
        /// Constants of the enum type, so they can be used in switch cases and attribute arguments.
        /// </summary>
        public const Measurands SOC = Measurands.SoC;
        public const Measurands EnergyActiveImportRegister = Measurands.EnergyActiveImportRegister;
        public const Measurands PowerActiveImport = Measurands.PowerActiveImport;
    }

    public enum UnitsOfMeasure
    {
        /// <summary>
        /// Members without EnumMember are sent by name, so the exact casing of kWh or varh must
        /// stay as written.
        /// </summary>
        Wh, kWh, varh, kvarh,
        [EnumMember(Value = "W")] Watts,
        kW, VA, kVA, var, kvar,
        [EnumMember(Value = "A")] Amperes,
        [EnumMember(Value = "V")] Voltage,
        K, Celsius, Fahrenheit, Percent
    }

    public enum ReadingContexts
    {
        [EnumMember(Value = "Interruption.Begin")] InterruptionBegin,
        [EnumMember(Value = "Interruption.End")] InterruptionEnd,
        Other,
        [EnumMember(Value = "Sample.Clock")] SampleClock,
        [EnumMember(Value = "Sample.Periodic")] SamplePeriodic,
        [EnumMember(Value = "Transaction.Begin")] TransactionBegin,
        [EnumMember(Value = "Transaction.End")] TransactionEnd,
        Trigger
    }

    /// <summary>
    /// Signed is sent as SignedData, not as its member name.
    /// </summary>
    public enum ValueFormats { Raw, [EnumMember(Value = "SignedData")] Signed }

    public enum Locations { Body, Cable, EV, Inlet, Outlet }

    public enum Phases
    {
        L1, L2, L3, N,
        /// <summary>
        /// Underscore names stand for hyphenated phase pairs; for example, L1_N is sent as L1-N.
        /// </summary>
        [EnumMember(Value = "L1-N")] L1_N,
        [EnumMember(Value = "L2-N")] L2_N,
        [EnumMember(Value = "L3-N")] L3_N,
        [EnumMember(Value = "L1-L2")] L1_L2,
        [EnumMember(Value = "L2-L3")] L2_L3,
        [EnumMember(Value = "L3-L1")] L3_L1
    }

    /// <summary>
    /// Unknown is first, so it is the default value (0) of this enum.
    /// </summary>
    public enum ChargePointStatus
    {
        Unknown, // no wire value
        /// <summary>
        /// Order matters: the connector stores (int) of this enum as its status ID and compares it
        /// with 1, 2, 3 and 6, which are Available, Preparing, Charging and Finishing.
        /// </summary>
        Available, Preparing, Charging, SuspendedEVSE, SuspendedEV, Finishing, Reserved, Unavailable, Faulted
    }

    public enum ChargePointErrorCodes
    {
        ConnectorLockFailure, EVCommunicationError, GroundFailure, HighTemperature, InternalError, LocalListConflict,
        NoError, OtherError, OverCurrentFailure, PowerMeterFailure, PowerSwitchFailure, ReaderFailure, ResetFailure,
        UnderVoltage, OverVoltage, WeakSignal
    }

    /// <summary>
    /// Accepted is first and is therefore the default of an uninitialized AuthorizationStatus.
    /// </summary>
    public enum AuthorizationStatus { Accepted, Blocked, Expired, Invalid, ConcurrentTx }

    public enum RegistrationStatus { Accepted, Pending, Rejected }

    public enum Reasons
    {
        EmergencyStop, EVDisconnected, HardReset, Local, Other, PowerLoss, Reboot, Remote, SoftReset, UnlockCommand, DeAuthorized,
        /// <summary>
        /// Used as the stop reason when a reset type is neither Hard nor Soft.
        /// </summary>
        Unknown // no wire value
    }

    /// <summary>
    /// An accepted Hard or Soft reset closes active sessions with Reasons.HardReset or
    /// Reasons.SoftReset.
    /// </summary>
    public enum ResetTypes { Hard, Soft }

    public enum ResetStatus { Accepted, Rejected, Unknown /* no wire value */ }

    public enum RemoteStartStopStatus { Accepted, Rejected, Unknown /* no wire value */ }

    public enum DataTransferStatus { Accepted, Rejected, UnknownMessageId, UnknownVendorId }

    public enum UnlockStatus { Unlocked, UnlockFailed, NotSupported }

    public enum ReservationStatus { Accepted, Faulted, Occupied, Rejected, Unavailable }

    public enum CancelReservationStatus { Accepted, Rejected }

    public enum ClearCacheStatus { Accepted, Rejected }

    public enum AvailabilityTypes { Inoperative, Operative }

    public enum AvailabilityStatus { Accepted, Rejected, Scheduled }

    public enum ConfigurationStatus { Accepted, Rejected, RebootRequired, NotSupported }

    public enum TriggerMessageStatus { Accepted, Rejected, NotImplemented }

    public enum MessageTriggers { BootNotification, DiagnosticsStatusNotification, FirmwareStatusNotification, Heartbeat, MeterValues, StatusNotification }

    public enum ChargingProfileStatus { Accepted, Rejected, NotSupported, Unknown /* no wire value */ }

    public enum ClearChargingProfileStatus { Accepted, Unknown }

    public enum GetCompositeScheduleStatus { Accepted, Rejected }

    public enum UpdateStatus { Accepted, Failed, NotSupported, VersionMismatch }

    public enum UpdateType { Differential, Full }

    public enum DiagnosticsStatus { Idle, Uploaded, UploadFailed, Uploading }

    public enum FirmwareStatus { Downloaded, DownloadFailed, Downloading, Idle, InstallationFailed, Installing, Installed }
}
