/*
 * Runs an OCPP 1.6 charge point client that keeps one history record per connector in
 * _connectorHistory. Central system requests are answered by setting flags on those records and
 * pushing each changed record into the matching connector object. Settings and open transactions
 * are saved to binary files under the "i-BOX" directory, and the constructor restores both. When
 * the UTC second-of-day is a multiple of MeterValueSampleInterval, meter values for every
 * connector are queued, and they are then either sent or pruned depending on the connection. Each
 * server response removes its matching entry from the queue that its request was saved in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Velvodor.OCPP16.Enums;
using Velvodor.OCPP16.Message;
using Velvodor.OCPP16.MessageBase;

// ReSharper disable PossiblyMistakenUseOfParamsMethod

namespace Velvodor.OCPP16.CLIENT
{
    /// <summary>
    /// Connector state lives in ConnectorHistoryICLIENT records rather than in the connector
    /// objects. The connector objects only receive copies of that state through UpdateFromHistory.
    /// </summary>
    public class OCPP_ICLIENT : OCPP_ChargingPointClient, IDisposable
    {
        int _logLevel;
        /// <summary>
        /// Parsed from "LlemMaxIDs" and stored in the settings file as an 8-byte double. A change
        /// made through configuration also raises OnConfigChanged.
        /// </summary>
        double _useLlemMax;
        /// <summary>
        /// Stored as the second byte of the settings file. A change made through "LlemModeIDs"
        /// raises OnConfigChanged.
        /// </summary>
        byte _useLlemMode;
        bool _usePlugAndChargeMode;
        /// <summary>
        /// Persisted as bit value 1 of the settings flags byte.
        /// </summary>
        bool _allowOfflineTxForUnknownId;


        /// <summary>
        /// Keyed by connector id. Entries are created on demand by GetConnectorHistory, and the
        /// charging ones are restored by LoadChargingHistoryFile. CloneSettings hands this same
        /// dictionary instance to a new client, so both instances share every record.
        /// </summary>
        Dictionary<int, ConnectorHistoryICLIENT> _connectorHistory = new();

        /// <summary>
        /// When true, connector 0 has meter values queued every sample period even with no open
        /// transaction. Persisted as bit value 2 of the settings flags byte, and it stays true
        /// unless the settings file or "StartRemoteOnceUnkwonsIdTag" clears it.
        /// </summary>
        bool _sendRemoteOnceUnkwonsIdTag = true;

        /// <summary>
        /// Runs once per type, before the first instance is built. It ensures the relative "i-BOX"
        /// directory exists in the current working directory. A failure is only logged, and the
        /// loaders below then return early because they check for the directory themselves.
        /// </summary>
        static OCPP_ICLIENT()
        {
            try
            {
                if (!Directory.Exists("i-BOX"))
                    Directory.CreateDirectory("i-BOX");

            }
            catch (Exception ex)
            {
                LogOCPP.DebugExc("OCPP_ARDUINO133 OCPP_ARDUINO", ex);
            }
        }

        /// <summary>
        /// The base constructor runs first. After that, the extra keys are registered, the settings
        /// are loaded, and the history file path is derived from the loaded identity.
        /// </summary>
        public OCPP_ICLIENT(OCPP_Manager manager, string serverHostPath, string chargePointID)
            : base(manager, serverHostPath, chargePointID)
        {
            // Listing a key here makes GetConfiguration report it as writable. The values
            // themselves are read and written by the GetConfigValue and SaveConfigValue overrides
            // below.
            WriteableConfigKeys.AddRange(new[]
            {
                "ChargePointIDs",
                "AllowOfflineTxForUnknownId",
                "StartRemoteOnceUnkwonsIdTag",
                "PlugAndChargeMode",
                "AnonymousIdTagIDs",
                "LlemModeIDs",
                "LlemMaxIDs",
                "ClockAligned",
                "LogLevelIDs",
                "i-BOXServerHostPathIDs"
            });

            // LoadDataKeyValueFile returns true when the file it read holds a different charge
            // point ID or server host path. In that case it adopts those values, and
            // GetOldFileName can then point to another file. The loop follows that chain until a
            // file matches the current identity or no file exists. It stops after at most 101
            // loads.
            var counter = 0;
            while (LoadDataKeyValueFile()) // Load Configurationdate from hard drive
            {
                counter++;

                LogOCPP.Debug("OCPP_ICLIENT : LoadDataKeyValueFile() " + counter.ToString() + " : " + UseServerHostPathID);

                if (counter > 100)
                {
                    LogOCPP.Debug("OCPP_ICLIENT : !!! Load Configurationdate too often tried - break " + counter.ToString() + " times");
                    break;
                }
            }

            // Must follow the loading loop, because the history file name is built from
            // UseServerHostPathID as it stands after the settings were loaded.
            // LoadChargingHistoryFile returns without doing anything while _chargingHistoryFile is
            // empty.
            BuildLogFilePath();
            LoadChargingHistoryFile();
        }

        /// <summary>
        /// Plain wrappers with no validation. SaveConfigValue parses configuration strings into
        /// these, and SaveDataKeyValueFile writes them to disk.
        /// </summary>
        public int LogLevel { get => _logLevel; set => _logLevel = value; }
        public double UseLlemMax { get => _useLlemMax; set => _useLlemMax = value; }
        public byte UseLlemMode { get => _useLlemMode; set => _useLlemMode = value; }
        public bool UsePlugAndChargeMode { get => _usePlugAndChargeMode; set => _usePlugAndChargeMode = value; }
        public bool AllowOfflineTxForUnknownId { get => _allowOfflineTxForUnknownId; set => _allowOfflineTxForUnknownId = value; }



        /// <summary>
        /// Null until BuildLogFilePath runs. It is rebuilt after every settings save, so later
        /// history writes go to the file for the current identity.
        /// </summary>
        string _chargingHistoryFile;

        /// <summary>
        /// File name is UseServerHostPathID after ReplaceInvalidChars, with the ".ichf" extension,
        /// inside "i-BOX".
        /// </summary>
        void BuildLogFilePath()
        {
            _chargingHistoryFile = Path.Combine("i-BOX", TextExtensions.ReplaceInvalidChars(UseServerHostPathID) + ".ichf");
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Path of the settings file, ending in ".icf". It is computed on every call, so it always
        /// follows the current UseServerHostPathID.
        /// </summary>
        string GetOldFileName()
        {
            return Path.Combine("i-BOX", TextExtensions.ReplaceInvalidChars(UseServerHostPathID) + ".icf");
        }

        /// <summary>
        /// Pushes the stored history into the given connector object. If the connector has no
        /// record yet, an empty one is created first.
        /// </summary>
        public override void RefreshConnector(OCPP_ConnectorBase connector)
        {
            var connectorIDrf = Connector_Id.Parse(connector.ConnectorID);
            var history = GetConnectorHistory(connectorIDrf);
            RefreshHistoryToConnectorStatus(connector, history);
        }

#region MeterValues

        /// <summary>
        /// Samples are aligned to the wall clock. With an interval of 60, a call at 12:05:00 UTC
        /// gives 43500 % 60 = 0 and samples, while 12:05:30 gives 43530 % 60 = 30 and skips. A
        /// sample is taken only when a call lands inside such a second. An interval of 0 turns
        /// sampling off.
        /// </summary>
        public override void TrySendEverySecond()
        {
            OCPP_ConnectorICLIENT conClient;

            DateTime now = DateTime.UtcNow;
            if (MeterValueSampleInterval > 0)
                if ((uint)now.TimeOfDay.TotalSeconds % MeterValueSampleInterval == 0)
                {
                    // Drops the milliseconds so the request carries a whole-second time. Queued
                    // requests are matched by connector and timestamp when the response arrives.
                    DateTime sampleTimestamp = now.AddMilliseconds(-now.Millisecond);
                    if (Trace)
                    {
                        LogOCPP.Debug(ChargePointID + " Sampling meter values # " + sampleTimestamp.ToString("O") + " : MeterValueSampleInterval = " + MeterValueSampleInterval.ToString());
                    }

                    foreach (var eachConnector in OCPP_Connectors)
                    {
                        // Connectors of any other type are skipped.
                        conClient = eachConnector as OCPP_ConnectorICLIENT;
                        if (conClient != null)
                        {
                            SaveMeterValues(conClient, sampleTimestamp);
                        }
                    }

                    // While offline, queued meter requests are not sent. Instead RemoveOldRequests
                    // is applied to the queue.
                    if (ServerIsConnectedAndRegistered)
                        SendPendingRequests(_lastMeterRequests, false);
                    else
                        RemoveOldRequests(_lastMeterRequests);
                }

            // Base processing runs on every call, whether or not this second produced a sample.
            base.TrySendEverySecond();
        }

        /// <summary>
        /// Builds and sends a sample right away without adding it to _lastMeterRequests. When the
        /// server is not connected and registered, the sample is dropped.
        /// </summary>
        public void SendMeterValues(OCPP_ConnectorICLIENT conClient)
        {
            var connectorIDrf = Connector_Id.Parse(conClient.ConnectorID);
            var history = GetConnectorHistory(connectorIDrf);
            var meterRequest = BuildMeterValuesRequest(conClient, history, DateTime.UtcNow);

            if (meterRequest != null)
            {
                if (ServerIsConnectedAndRegistered)
                    SendToServer(meterRequest);
            }
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the test is (transaction started and not
        /// stopped) or (flag set and connector 0). For example, connector 2 is queued only during
        /// an open transaction, while connector 0 with the flag set is queued every period.
        /// </summary>
        public void SaveMeterValues(OCPP_ConnectorICLIENT conClient, DateTime requestTime)
        {
            var connectorIDrf = Connector_Id.Parse(conClient.ConnectorID);
            var history = GetConnectorHistory(connectorIDrf);

            if (history.StartTimestamp is { } && history.StopTimestamp is null || _sendRemoteOnceUnkwonsIdTag && conClient.ConnectorID == 0)
            {
                var meterRequest = BuildMeterValuesRequest(conClient, history, requestTime);
                if (meterRequest != null)
                {
                    SaveRequest(conClient.ConnectorID, meterRequest, meterRequest.RequestTimestamp, _lastMeterRequests);
                    if (Trace)
                    {
                        LogOCPP.Debug("OCPP_ICLIENT Queueing meter values for sending for connector " + conClient.ConnectorID.ToString() + " Time " + meterRequest.RequestTimestamp.ToIso8601(true));
                    }
                }
            }
        }

        /// <summary>
        /// Connector 0 reports energy registers, per-phase values and phase totals. Other
        /// connectors report SoC, imported energy, import power and current, and voltage. Array
        /// index 0 has no phase, 1 to 3 are L1 to L3, 4 is N for currents, and 4 to 6 are
        /// line-to-line for voltages. Null readings are left out, and null is returned when nothing
        /// was sampled.
        /// </summary>
        IRequest BuildMeterValuesRequest(OCPP_ConnectorICLIENT conClient, ConnectorHistoryICLIENT history, DateTime requestTime)
        {
            var sampledValues = new List<SampledValue>();

            CreateSampledValue2(sampledValues, conClient.CurrentOffered, 2, Measurands.CurrentOffered, UnitsOfMeasure.Amperes);
            CreateSampledValue2(sampledValues, conClient.Frequency, Measurands.Frequency);
            if (conClient.ConnectorID == 0)
            {
                CreateSampledValue2(sampledValues, conClient.Status, Measurands.Status);

                // Connector 0 reads Energy entries 0 to 7, so that array needs eight entries. Wh
                // registers and intervals come first, then the varh ones.
                CreateSampledValue2(sampledValues, conClient.Energy[0], Measurands.EnergyActiveExportRegister, UnitsOfMeasure.Wh);
                CreateSampledValue2(sampledValues, conClient.Energy[1], Measurands.EnergyActiveExportInterval, UnitsOfMeasure.Wh);
                CreateSampledValue2(sampledValues, conClient.Energy[2], Measurands.EnergyActiveImportRegister, UnitsOfMeasure.Wh);
                CreateSampledValue2(sampledValues, conClient.Energy[3], Measurands.EnergyActiveImportInterval, UnitsOfMeasure.Wh);
                CreateSampledValue2(sampledValues, conClient.Energy[4], Measurands.EnergyReactiveExportRegister, UnitsOfMeasure.varh);
                CreateSampledValue2(sampledValues, conClient.Energy[5], Measurands.EnergyReactiveExportInterval, UnitsOfMeasure.varh);
                CreateSampledValue2(sampledValues, conClient.Energy[6], Measurands.EnergyReactiveImportRegister, UnitsOfMeasure.varh);
                CreateSampledValue2(sampledValues, conClient.Energy[7], Measurands.EnergyReactiveImportInterval, UnitsOfMeasure.varh);

                // Passing j = 0 gives the summed three-phase total no phase attribute. For
                // example, 3.21 + 3.1 + 3.0 sends "9.31" kW. If the elements are nullable, one
                // missing phase makes the sum null, and the total is omitted.
                CreateSampledValue2(sampledValues, 0, conClient.PowerActiveImportKW[1] + conClient.PowerActiveImportKW[2] + conClient.PowerActiveImportKW[3], 3, Measurands.PowerActiveImport, UnitsOfMeasure.kW);
                CreateSampledValue2(sampledValues, 0, conClient.PowerActiveExportKW[1] + conClient.PowerActiveExportKW[2] + conClient.PowerActiveExportKW[3], 3, Measurands.PowerActiveExport, UnitsOfMeasure.kW);
                CreateSampledValue2(sampledValues, 0, conClient.PowerReactiveImportKW[1] + conClient.PowerReactiveImportKW[2] + conClient.PowerReactiveImportKW[3], 3, Measurands.PowerReactiveImport, UnitsOfMeasure.kvar);
                CreateSampledValue2(sampledValues, 0, conClient.PowerReactiveExportKW[1] + conClient.PowerReactiveExportKW[2] + conClient.PowerReactiveExportKW[3], 3, Measurands.PowerReactiveExport, UnitsOfMeasure.kvar);

                // Starts at 1 because connector 0 reports its totals separately above. Power and
                // power factor use j 1 to 3, currents use 1 to 4, and voltage uses 1 to 6, so
                // Voltage needs seven entries.
                for (var j = 1; j < 7; j++)
                {
                    if (j < 4)
                    {
                        CreateSampledValue2(sampledValues, j, conClient.PowerActiveImportKW[j], 3, Measurands.PowerActiveImport, UnitsOfMeasure.kW);
                        CreateSampledValue2(sampledValues, j, conClient.PowerActiveExportKW[j], 3, Measurands.PowerActiveExport, UnitsOfMeasure.kW);
                        CreateSampledValue2(sampledValues, j, conClient.PowerReactiveImportKW[j], 3, Measurands.PowerReactiveImport, UnitsOfMeasure.kvar);
                        CreateSampledValue2(sampledValues, j, conClient.PowerReactiveExportKW[j], 3, Measurands.PowerReactiveExport, UnitsOfMeasure.kvar);
                        CreateSampledValue2(sampledValues, j, conClient.PowerFactor[j], 3, Measurands.PowerFactor, UnitsOfMeasure.Percent);
                    }
                    if (j < 5)
                    {
                        CreateSampledValue2(sampledValues, j, conClient.CurrentExport[j], 2, Measurands.CurrentExport, UnitsOfMeasure.Amperes);
                        CreateSampledValue2(sampledValues, j, conClient.CurrentImport[j], 2, Measurands.CurrentImport, UnitsOfMeasure.Amperes);
                    }
                    CreateVoltageSampledValue(sampledValues, j, conClient.Voltage[j], 2, Measurands.Voltage, UnitsOfMeasure.Voltage);
                }
            }
            else
            {
                CreateSampledValue2(sampledValues, conClient.SOC, Measurands.SoC, UnitsOfMeasure.Percent);
                CreateSampledValue2(sampledValues, conClient.Energy[2], Measurands.EnergyActiveImportRegister, UnitsOfMeasure.Wh);

                // Starts at 0, so for ordinary connectors index 0 of each array is sent without a
                // phase, next to the per-phase values.
                for (var j = 0; j < 7; j++)
                {
                    if (j < 4)
                    {
                        CreateSampledValue2(sampledValues, j, conClient.PowerActiveImportKW[j], 3, Measurands.PowerActiveImport, UnitsOfMeasure.kW);
                        CreateSampledValue2(sampledValues, j, conClient.PowerReactiveImportKW[j], 3, Measurands.PowerReactiveImport, UnitsOfMeasure.kvar);
                    }

                    if (j < 5)
                        CreateSampledValue2(sampledValues, j, conClient.CurrentImport[j], 2, Measurands.CurrentImport, UnitsOfMeasure.Amperes);

                    CreateVoltageSampledValue(sampledValues, j, conClient.Voltage[j], 2, Measurands.Voltage, UnitsOfMeasure.Voltage);
                }
            }

            // An empty list yields null. Every caller checks for null before queueing or sending.
            if (sampledValues.Count > 0)
            {
                Transaction_Id? transactionId = null;
                // The transaction id is attached only while the history holds one. Samples taken
                // outside a transaction, such as connector 0's, go out without it.
                if (!history.StartTransId.IsNullOrEmpty)
                    transactionId = history.StartTransId;

                return new MeterValuesRequest(
                    Connector_Id.Parse(conClient.ConnectorID),
                    transactionId,
                    new MeterValue(
                        requestTime,
                        sampledValues));
            }

            return null;
        }

        /// <summary>
        /// Whole-number overload. The value is written with invariant culture and no rounding. Like
        /// every builder here, it uses context SamplePeriodic and location Outlet.
        /// </summary>
        static void CreateSampledValue2(List<SampledValue> sampledValues, ulong? val, Measurands measurand, UnitsOfMeasure? unit = null)
        {
            if (val.HasValue)
            {
                sampledValues.Add(new SampledValue(
                        val.Value.ToString(CultureInfo.InvariantCulture),
                        ReadingContexts.SamplePeriodic,
                        null,
                        measurand,
                        null,
                        Locations.Outlet,
                        unit));
            }
        }

        /// <summary>
        /// Rounds with Math.Round's default to-even rule before formatting with invariant culture.
        /// For example, 16.456 with 2 digits becomes "16.46", always with a dot as the separator.
        /// </summary>
        static void CreateSampledValue2(List<SampledValue> sampledValues, double? val, int digits, Measurands measurand, UnitsOfMeasure unit)
        {
            if (val.HasValue)
            {
                sampledValues.Add(new SampledValue(
                        Math.Round(val.Value, digits).ToString(CultureInfo.InvariantCulture),
                        ReadingContexts.SamplePeriodic,
                        null,
                        measurand,
                        null,
                        Locations.Outlet,
                        unit));
            }
        }

        /// <summary>
        /// Maps j to a phase: 1 to 3 give L1 to L3, and 4 gives N. A j of 0, or any value above 4,
        /// sends the reading with no phase.
        /// </summary>
        static void CreateSampledValue2(List<SampledValue> sampledValues, int j, double? val, int digits, Measurands measurand, UnitsOfMeasure unit)
        {
            if (val.HasValue)
            {
                Phases? phase = null;
                if (j > 0)
                {
                    switch (j)
                    {
                        case 1: phase = Phases.L1; break;
                        case 2: phase = Phases.L2; break;
                        case 3: phase = Phases.L3; break;
                        case 4: phase = Phases.N; break;
                    }
                }

                sampledValues.Add(new SampledValue(
                        Math.Round(val.Value, digits).ToString(CultureInfo.InvariantCulture),
                        ReadingContexts.SamplePeriodic,
                        null,
                        measurand,
                        phase,
                        Locations.Outlet,
                        unit));
            }
        }

        /// <summary>
        /// Voltage uses its own mapping: 1 to 3 are line-to-neutral, and 4 to 6 are L1_L2, L2_L3
        /// and L3_L1. A j of 0 carries no phase.
        /// </summary>
        static void CreateVoltageSampledValue(List<SampledValue> sampledValues, int j, double? val, int digits, Measurands measurand, UnitsOfMeasure unit)
        {
            if (val.HasValue)
            {
                Phases? phase = null;
                if (j > 0)
                {
                    switch (j)
                    {
                        case 1: phase = Phases.L1_N; break;
                        case 2: phase = Phases.L2_N; break;
                        case 3: phase = Phases.L3_N; break;
                        case 4: phase = Phases.L1_L2; break;
                        case 5: phase = Phases.L2_L3; break;
                        case 6: phase = Phases.L3_L1; break;
                    }
                }

                sampledValues.Add(new SampledValue(
                        Math.Round(val.Value, digits).ToString(CultureInfo.InvariantCulture),
                        ReadingContexts.SamplePeriodic,
                        null,
                        measurand,
                        phase,
                        Locations.Outlet,
                        unit));
            }
        }

        /// <summary>
        /// Removes the queued sample that matches the request's connector and timestamp. A response
        /// with no matching queue entry is always logged.
        /// </summary>
        protected override void ProcessOnClient(MeterValuesResponse response, ref bool sendForward)
        {
            var oldRequestFound = RemoveRequest(response.Request.ConnectorId.Value, response.Request.RequestTimestamp, _lastMeterRequests);

            if (Trace || !oldRequestFound)
                LogOCPP.Debug("OCPP_ICLIENT Meter values " + (oldRequestFound ? "accepted for " : "unknown for ") + response.Request.ConnectorId.Value.ToString() + " Time " + response.Request.RequestTimestamp.ToIso8601(true));
        }
#endregion

        /// <summary>
        /// The int must match a ChargePointStatus value because it is cast directly. The error code
        /// is always NoError. The request is sent and kept in _lastStatusRequests under the
        /// connector id.
        /// </summary>
        public virtual void StatusNotification(int connectorId, int status)
        {
            var req = new StatusNotificationRequest(Connector_Id.Parse(connectorId), (ChargePointStatus)status, ChargePointErrorCodes.NoError, null, null, null, null);
            SendAndSaveRequest(connectorId, req, _lastStatusRequests);
        }

        /// <summary>
        /// Clears the queued status request for that connector once the server answers.
        /// </summary>
        protected override void ProcessOnClient(StatusNotificationResponse response, ref bool sendForward)
        {
            RemoveRequest(response.Request.ConnectorId.Value, _lastStatusRequests);
        }

        /// <summary>
        /// Connector 0 applies the change to every record. A connector that is charging is also
        /// told to stop remotely and unlock. The answer is always Accepted.
        /// </summary>
        protected override ChangeAvailabilityResponse ProcessOnClient(ChangeAvailabilityRequest request, ref bool sendForward)
        {
            ConnectorHistoryICLIENT history;

            // Any type other than Operative marks the connector as unavailable.
            var av = request.Type == AvailabilityTypes.Operative;

            if (request.ConnectorId.Value == 0)
            {
                foreach (var ch in _connectorHistory.Values)
                {
                    if (ch == null)
                        continue;

                    ch.Available = av;
                    if (ch.IsCharging)
                    {
                        ch.SendRemoteStart = false;
                        ch.SendRemoteStop = true;
                        ch.UnlockConnector = true;
                    }

                    OnHistoryChanged(ch);
                }
            }
            else
            {
                // Creates the record if this connector has none yet.
                history = GetConnectorHistory(request.ConnectorId);

                if (history.IsCharging)
                {
                    history.SendRemoteStart = false;
                    history.SendRemoteStop = true;
                    history.UnlockConnector = true;
                }

                history.Available = av;

                OnHistoryChanged(history);
            }

            return new ChangeAvailabilityResponse(request, AvailabilityStatus.Accepted);
        }

        /// <summary>
        /// A false result from SaveConfigValue gives NotSupported. This covers both unknown keys
        /// and values that fail to parse, because SaveConfigValue catches those and returns false.
        /// </summary>
        protected override ChangeConfigurationResponse ProcessOnClient(ChangeConfigurationRequest request, ref bool sendForward)
        {
            var res = SaveConfigValue(request.Key, request.Value);

            return new ChangeConfigurationResponse(request, res ? ConfigurationStatus.Accepted : ConfigurationStatus.NotSupported);
        }

        /// <summary>
        /// Only logs the request, because this class holds no authorization cache to clear. The
        /// answer is always Accepted.
        /// </summary>
        protected override ClearCacheResponse ProcessOnClient(ClearCacheRequest request, ref bool sendForward)
        {
            LogOCPP.Debug(ChargePointID + " Cache cleared");

            return new ClearCacheResponse(request, ClearCacheStatus.Accepted);
        }


        /// <summary>
        /// Blocks on the upload. ConfigureAwait(false) lets the continuation run without the
        /// calling context while this thread waits. On success the response names
        /// "diagnostics.log".
        /// </summary>
        protected override GetDiagnosticsResponse ProcessOnClient(GetDiagnosticsRequest request, ref bool sendForward)
        {
            LogOCPP.Debug(ChargePointID + " Get Diagnostics");

            var res = UploadDiagnostics(request.Location).ConfigureAwait(false).GetAwaiter().GetResult();
            if (res)
                return new GetDiagnosticsResponse(request, "diagnostics.log");

            return new GetDiagnosticsResponse(request, Result.Server(null));
        }

        /// <summary>
        /// Uploads the current log file. A location starting with "http", which includes https, is
        /// posted as multipart form field "logs". Any other location is treated as a directory, and
        /// the file is copied there with overwrite. A non-success status or any exception is logged
        /// and returns false.
        /// </summary>
        static async Task<bool> UploadDiagnostics(string url)
        {
            var fileName = LogOCPP.GetFileName();
            try
            {
                if (url.StartsWith("http"))
                {
                    using (var client = new HttpClient())
                    using (var fs = File.OpenRead(fileName))
                    {
                        var form = new MultipartFormDataContent();
                        form.Add(new StreamContent(fs), "logs", Path.GetFileName(fileName));

                        var res = await client.PostAsync(url, form);
                        if (res.IsSuccessStatusCode)
                        {
                            LogOCPP.Debug("Diagnostics uploaded");
                            return true;
                        }

                        LogOCPP.Debug($"Diagnostics upload failed ({res.StatusCode}: {res.ReasonPhrase})");
                    }
                }
                else
                {
                    var fi = new FileInfo(fileName);
                    File.Copy(fileName, Path.Combine(url, fi.Name), true);
                    LogOCPP.Debug("Diagnostics uploaded");
                    return true;
                }
            }
            catch (Exception err)
            {
                LogOCPP.DebugExc("Upload diagnostics", err);
            }

            return false;
        }

        /// <summary>
        /// With no connector or connector 0, every record that is not charging receives the id tag
        /// and a remote start flag. The request is accepted if at least one record was armed. A
        /// named connector is rejected while it is charging.
        /// </summary>
        protected override RemoteStartTransactionResponse ProcessOnClient(RemoteStartTransactionRequest request, ref bool sendForward)
        {
            var accepted = false;

            if (!request.ConnectorId.HasValue || request.ConnectorId.Value.Value == 0)
            {
                LogOCPP.Debug(ChargePointID + " Remote start on Connector 0");
                foreach (var ch in _connectorHistory.Values)
                {
                    if (ch != null && !ch.IsCharging)
                    {
                        ch.ActiveIdToken = request.IdTag;

                        ch.SendRemoteStart = true;
                        ch.SendRemoteStop = false;

                        OnHistoryChanged(ch);
                        accepted = true;
                    }
                }
            }
            else
            {
                LogOCPP.Debug(ChargePointID + " Remote start on Connector " + request.ConnectorId.ToString());

                var history = GetConnectorHistory(request.ConnectorId.Value);
                if (!history.IsCharging)
                {
                    history.ActiveIdToken = request.IdTag;

                    history.SendRemoteStart = true;
                    history.SendRemoteStop = false;

                    OnHistoryChanged(history);
                    accepted = true;
                }
            }

            return new RemoteStartTransactionResponse(request, accepted ? RemoteStartStopStatus.Accepted : RemoteStartStopStatus.Rejected);
        }

        /// <summary>
        /// Finds the first record whose transaction id matches and flags it for a remote stop. If
        /// no record matches, the request is rejected.
        /// </summary>
        protected override RemoteStopTransactionResponse ProcessOnClient(RemoteStopTransactionRequest request, ref bool sendForward)
        {
            var accepted = false;

            foreach (var ch in _connectorHistory.Values)
            {
                if (ch != null)
                {
                    if (!ch.StartTransId.IsNullOrEmpty)
                    {
                        if (ch.StartTransId.Value == request.TransactionId.Value)
                        {
                            ch.SendRemoteStop = true;
                            ch.SendRemoteStart = false;

                            OnHistoryChanged(ch);
                            accepted = true;

                            break;
                        }
                    }                    
                }
            }

            LogOCPP.Debug(ChargePointID + " Remote stop TransactionId " + request.TransactionId.ToString() + (accepted ? " Accepted" : " Rejected"));

            return new RemoteStopTransactionResponse(request,
                accepted ? RemoteStartStopStatus.Accepted : RemoteStartStopStatus.Rejected);
        }

        /// <summary>
        /// A Hard reset stores 2 and a Soft reset stores 1. Only charging connectors are flagged to
        /// stop, unlock and reset. A reconnect is always requested, and the answer is always
        /// Accepted.
        /// </summary>
        protected override ResetResponse ProcessOnClient(ResetRequest request, ref bool sendForward)
        {
            LogOCPP.Debug(ChargePointID + " Reset " + request.Type.ToString());

            var reset = (request.Type == ResetTypes.Hard ? 2 : 1);

            foreach (var connections in _connectorHistory.Values)
            {
                if (connections != null && connections.IsCharging)
                {
                    connections.SendRemoteStart = false;
                    connections.SendRemoteStop = true;
                    connections.UnlockConnector = true;
                    connections.Reset = reset;
                    OnHistoryChanged(connections);

                }
            }

            ReconnectRequest = true;
            return new ResetResponse(request, ResetStatus.Accepted);
        }

        /// <summary>
        /// Diagnostics and firmware triggers are refused as NotImplemented. A connector id above 0
        /// stores the requested message on that record. Otherwise the message is stored on every
        /// existing record, using a snapshot of the values.
        /// </summary>
        protected override TriggerMessageResponse ProcessOnClient(TriggerMessageRequest request, ref bool sendForward)
        {
            LogOCPP.Debug(ChargePointID + " TriggerMessage " + request.RequestedMessage.ToString());

            if (request.RequestedMessage == MessageTriggers.DiagnosticsStatusNotification
                || request.RequestedMessage == MessageTriggers.FirmwareStatusNotification)
            {
                return new TriggerMessageResponse(request, TriggerMessageStatus.NotImplemented);
            }
            else if (request.ConnectorId is { } && request.ConnectorId.Value.Value > 0)
            {
                var history = GetConnectorHistory(request.ConnectorId.Value);
                history.RequestedMessage = request.RequestedMessage;

                OnHistoryChanged(history);
            }
            else
            {
                foreach (var ch in _connectorHistory.Values.ToArray())
                {
                    ch.RequestedMessage = request.RequestedMessage;

                    OnHistoryChanged(ch);
                }
            }

            return new TriggerMessageResponse(request, TriggerMessageStatus.Accepted);
        }

        /// <summary>
        /// Only sets the unlock flag and pushes it to the connector. The reply is Unlocked whatever
        /// the connector then does.
        /// </summary>
        protected override UnlockConnectorResponse ProcessOnClient(UnlockConnectorRequest request, ref bool sendForward)
        {
            if (request.ConnectorId.Value == 0)
            {
                LogOCPP.Debug(ChargePointID + " UnlockConnector on Connector 0");
                foreach (var ch in _connectorHistory.Values)
                {
                    if (ch != null)
                    {
                        ch.UnlockConnector = true;
                        OnHistoryChanged(ch);
                    }
                }
            }
            else
            {
                LogOCPP.Debug(ChargePointID + " UnlockConnector on Connector " + request.ConnectorId.ToString());

                var history = GetConnectorHistory(request.ConnectorId);
                history.UnlockConnector = true;
                OnHistoryChanged(history);
            }

            return new UnlockConnectorResponse(request, UnlockStatus.Unlocked);
        }

        /// <summary>
        /// With no records at all, the answer is NotSupported. Connector 0 stores the profile on
        /// record 0, and if that record is missing the indexer throws and the catch answers
        /// Rejected. Other connectors store it on their own record, which is created when needed.
        /// </summary>
        protected override SetChargingProfileResponse ProcessOnClient(SetChargingProfileRequest request, ref bool sendForward)
        {
            try
            {
                var items = _connectorHistory.Values.ToList();

                if (items.Count < 1)
                    return new SetChargingProfileResponse(request, ChargingProfileStatus.NotSupported);

                if (request.ConnectorId.Value == 0)
                {
                    LogOCPP.Debug(ChargePointID + " SetChargingProfile on Connector 0" + _connectorHistory[0].ConnectorId.ToString());

                    _connectorHistory[0].ChargingProfileRequest = request;
                    OnHistoryChanged(_connectorHistory[0]);
                }
                else
                {
                    LogOCPP.Debug(ChargePointID + " SetChargingProfile on Connector " + request.ConnectorId.ToString());

                    var history = GetConnectorHistory(request.ConnectorId);
                    if (history == null)
                    {
                        if (items.Count < 1)
                            return new SetChargingProfileResponse(request, ChargingProfileStatus.Unknown);
                    }
                    else
                    {
                        history.ChargingProfileRequest = request;
                        OnHistoryChanged(history);
                    }
                }

                return new SetChargingProfileResponse(request, ChargingProfileStatus.Accepted);
            }
            catch (Exception ex)
            {
                LogOCPP.DebugExc("SetChargingProfile Error", ex);
                return new SetChargingProfileResponse(request, ChargingProfileStatus.Rejected);
            }
        }

        /// <summary>
        /// Each requested key is sorted into writable, read-only or unknown. Any exception produces
        /// a Failed response that carries the message.
        /// </summary>
        protected override GetConfigurationResponse ProcessOnClient(GetConfigurationRequest request, ref bool sendForward)
        {
            try
            {
                var ok = new List<ConfigurationKey>();
                var unknown = new List<string>();
                foreach (var key in request.Keys)
                {
                    if (WriteableConfigKeys.Contains(key))
                    {
                        ok.Add(new ConfigurationKey(key, false, GetConfigValue(key)));
                    }

                    else if (ReadonlyConfigKeys.Contains(key))
                    { // Settings only visable, no change
                        ok.Add(new ConfigurationKey(key, true, GetConfigValue(key)));
                    }
                    else
                    {
                        unknown.Add(key);
                    }
                }

                // Both lists can only be empty when the request named no keys. In that case every
                // writable and read-only key is returned.
                if (unknown.Count == 0 && ok.Count == 0)
                {
                    foreach (var key in WriteableConfigKeys.ToArray())
                    {
                        ok.Add(new ConfigurationKey(key, false, GetConfigValue(key)));
                    }
                    // Nur Setting-Info, keine Abfrage
                    foreach (var key in ReadonlyConfigKeys.ToArray())
                    {
                        ok.Add(new ConfigurationKey(key, true, GetConfigValue(key)));
                    }
                }

                return new GetConfigurationResponse(request, ok, unknown);
            }
            catch (System.Exception ex)
            {
                return GetConfigurationResponse.Failed(request, ex.Message);
            }
        }

        /// <summary>
        /// Creates an empty record if the connector has none, then returns the token's string form.
        /// </summary>
        public virtual string GetAuthorizedIdTag(int connectorId)
        {
            var connectorIDrf = Connector_Id.Parse(connectorId);
            var history = GetConnectorHistory(connectorIDrf);
            return history.ActiveIdToken.ToString();
        }

        /// <summary>
        /// Clears the token and marks the tag Invalid on the record only. It does not call
        /// OnHistoryChanged.
        /// </summary>
        public virtual void ResetAuthorizedIdTag(int connectorId)
        {
            var connectorIDrf = Connector_Id.Parse(connectorId);
            var history = GetConnectorHistory(connectorIDrf);
            history.ActiveIdToken = default(IdToken);
            history.IdTagInfo = new IdTagInfo(AuthorizationStatus.Invalid);
        }

        public virtual bool GetAvailable(int connectorId)
        {
            var connectorIDrf = Connector_Id.Parse(connectorId);
            var history = GetConnectorHistory(connectorIDrf);
            return history.Available;
        }

        /// <summary>
        /// Authorize connector, if local is true then authorization remains locally, otherwise the OCPP 1.6 authorization request is send to server
        /// </summary>
        public virtual void Authorize(int connectorId, string idTag, bool local)
        {
            // Clears the start and stop times first, so SaveMeterValues stops queueing samples for
            // this connector until the next StartTransaction. An empty tag becomes AnonymousIdTag.
            // If the tag fails to parse, the record keeps its previous token. A remote check is
            // sent only while connected and is not queued.
            var connectorIDrf = Connector_Id.Parse(connectorId);
            var history = GetConnectorHistory(connectorIDrf);

            history.StartTimestamp = null;
            history.StopTimestamp = null;
            history.TransactionChanged = true;

            if (string.IsNullOrEmpty(idTag))
                idTag = AnonymousIdTag;

            if (IdToken.TryParse(idTag, out var idToken))
            {
                history.ActiveIdToken = idToken;

                if (local)
                {
                    history.IdTagInfo = new IdTagInfo(AuthorizationStatus.Accepted);
                    history.IdTagAuthorized = true;
                }
                else
                {
                    if (ServerIsConnectedAndRegistered)
                        SendToServer(new AuthorizeRequest(idToken));
                }
            }
        }

        /// <summary>
        /// Applies the server's verdict to every record holding the same id tag, so two connectors
        /// authorized with one tag both change.
        /// </summary>
        protected override void ProcessOnClient(AuthorizeResponse response, ref bool sendForward)
        {
            if (Trace)
                LogOCPP.Debug("OCPP_ICLIENT response error");

            // Without the original request there is no tag to match, so nothing is updated.
            if (response.Request == null)
            {
                LogOCPP.Debug("OCPP_ICLIENT " + _connectorHistory.Values.Count.ToString() + " ConnectorHistory(s) not authorized");
                return;
            }

            if (Trace)
                LogOCPP.Debug("OCPP_ICLIENT " + _connectorHistory.Values.Count.ToString() + " ConnectorHistory(s) " + response.Request.IdTag.ToString());

            foreach (var ch in _connectorHistory.Values)
            {
                if (ch != null)
                {
                    if (!ch.ActiveIdToken.IsNullOrEmpty && ch.ActiveIdToken == response.Request.IdTag)
                    {

                        if (Trace)
                            LogOCPP.Debug("OCPP_ICLIENT ConnectorHistory changed " + ch.ConnectorId.ToString());

                        ch.IdTagInfo = response.IdTagInfo;
                        ch.IdTagAuthorized = ch.IdTagInfo.Status == AuthorizationStatus.Accepted;

                        OnHistoryChanged(ch);
                    }
                }
            }
        }

        /// <summary>
        /// Start new charge-transaction
        /// </summary>
        /// <param name="connectorId">The connector ID.</param>
        /// <param name="meterValue">The meter value.</param>
        public virtual void StartTransaction(int connectorId, ulong meterValue)
        {
            // Uses the token left on the record by Authorize or a remote start. Setting
            // StartTimestamp makes SaveMeterValues queue samples for this connector. The request
            // is queued in _lastStartTransRequests under the connector id, and the history file is
            // saved so a restart can restore the transaction.
            var connectorIDrf = Connector_Id.Parse(connectorId);
            var history = GetConnectorHistory(connectorIDrf);
            history.StartTimestamp = DateTime.UtcNow;
            history.StartMeter = meterValue;
            history.StartTransId = new Transaction_Id(0); // An invalid value before response
            history.TransactionChanged = true;

            var req = new StartTransactionRequest(connectorIDrf, history.ActiveIdToken, history.StartTimestamp.Value, history.StartMeter.Value, null);

            SendAndSaveRequest(connectorId, req, _lastStartTransRequests);
            SaveChargingHistoryFile();
        }

        /// <summary>
        /// On Accepted, the transaction id from the server replaces the placeholder and the record
        /// is pushed to the connector. Any other status clears the start time and meter, which ends
        /// sample queueing for this connector. Either way the history file is rewritten.
        /// </summary>
        protected override void ProcessOnClient(StartTransactionResponse response, ref bool sendForward)
        {
            RemoveRequest(response.Request.ConnectorId.Value, _lastStartTransRequests);
            var history = GetConnectorHistory(response.Request.ConnectorId);

            if (response.IdTagInfo.Status == AuthorizationStatus.Accepted)
            {
                history.ActiveIdToken = response.Request.IdTag;
                history.IdTagInfo = response.IdTagInfo;
                history.StartTransId = response.TransactionId;
                history.StopTimestamp = null;
                history.StopMeter = null;
                history.TransactionChanged = true;
                OnHistoryChanged(history);
            }
            else
            {
                history.StartTimestamp = null;
                history.StartMeter = null;
            }

            SaveChargingHistoryFile();
        }

        /// <summary>
        /// Acts only on a charging record that has a transaction id and no stop time yet, so a
        /// repeated call is ignored. The request is queued under the transaction id, not the
        /// connector id, and its reason is always Local.
        /// </summary>
        public virtual void StopTransaction(int connectorId, ulong meterValue)
        {
            var connectorIDrf = Connector_Id.Parse(connectorId);
            var history = GetConnectorHistory(connectorIDrf);

            if (history.IsCharging)
            {
                if (!history.StartTransId.IsNullOrEmpty)
                {
                    if (!history.StopTimestamp.HasValue)
                    {
                        history.StopTimestamp = DateTime.UtcNow;
                        history.StopMeter = meterValue;
                        // Whole seconds of the session, truncated. For example, a start at
                        // 10:00:00 and a stop at 10:45:30.9 give 2730.
                        history.Seconds = (int)(history.StopTimestamp.Value - history.StartTimestamp.Value).TotalSeconds;
                        history.TransactionChanged = true;

                        var idToken = history.ActiveIdToken;

                        var req = new StopTransactionRequest(
                            history.StartTransId,
                            history.StopTimestamp.Value,
                            history.StopMeter.Value,
                            idToken,
                            Reasons.Local);

                        if (Trace)
                        {
                            LogOCPP.Debug("StopTransaction for StartTransactionId " + history.StartTransId.Value.ToString());
                        }

                        SendAndSaveRequest(history.StartTransId.Value, req, _lastStopTransRequests);
                        OnHistoryChanged(history);

                        SaveChargingHistoryFile();
                    }
                }
            }
        }
        /// <summary>
        /// Base keys are tried first, and this switch is reached only when base rejects the key.
        /// Parse errors end in the catch and return false. Any accepted key, including a base one,
        /// rewrites the settings file under the current name. A change of identity also writes the
        /// file under the old name and requests a reconnect.
        /// </summary>
        protected override bool SaveConfigValue(string dataKey, string dataValue)
        {
            var res = base.SaveConfigValue(dataKey, dataValue);
            if (!res)
            {
                var changedId = false;
                var oldFilename = string.Empty;
                try
                {
                    res = true;

                    switch (dataKey)
                    {
                        case "ChargePointIDs":

                            // The same value counts as accepted but changes nothing and causes no
                            // reconnect.
                            if (dataValue.Equals(UseChargePointID))
                                break;

                            // Captured before the identity changes, so the settings written there
                            // carry the new identity. A later start under the old identity then
                            // reads that file and the constructor loop moves on to the new one.
                            oldFilename = GetOldFileName();
                            UseChargePointID = dataValue;
                            changedId = true;

                            break;

                        case "i-BOXServerHostPathIDs":
                            if (dataValue.Equals(UseServerHostPath))
                                break;

                            oldFilename = GetOldFileName();
                            UseServerHostPath = dataValue;
                            changedId = true;
                            break;

                        case "AllowOfflineTxForUnknownId":
                            // A value that is neither a boolean nor an integer throws here, and
                            // the catch turns it into a rejection.
                            AllowOfflineTxForUnknownId = ParseFlag(dataValue);
                            break;

                        case "StartRemoteOnceUnkwonsIdTag":
                            _sendRemoteOnceUnkwonsIdTag = ParseFlag(dataValue);
                            break;

                        case "PlugAndChargeMode":
                            UsePlugAndChargeMode = ParseFlag(dataValue);
                            break;

                        case "AnonymousIdTagIDs":
                            AnonymousIdTag = dataValue;
                            break;

                        case "LlemModeIDs":
                            UseLlemMode = byte.Parse(dataValue, CultureInfo.InvariantCulture);
                            OnConfigChanged(EventArgs.Empty);
                            break;

                        case "LlemMaxIDs":
                            UseLlemMax = double.Parse(dataValue, CultureInfo.InvariantCulture);
                            OnConfigChanged(EventArgs.Empty);
                            break;

                        case "LogLevelIDs":
                            LogLevel = int.Parse(dataValue, CultureInfo.InvariantCulture);
                            break;

                        case "ClockAligned": // ClockAlignedDataInterval
                            UseClockalignedMetervalues = ParseFlag(dataValue);
                            break;

                        // Unknown keys return false, which ChangeConfiguration reports as
                        // NotSupported.
                        default:
                            {
                                res = false;
                            }
                            break;
                    }

                    if (Trace || _traceConfiguration)
                        LogOCPP.Debug(ChargePointID + " ConfigValue " + (res ? "accepted" : "unknown") + ": " + dataKey + " = " + dataValue);

                    if (changedId)
                    {
                        SaveDataKeyValueFile(oldFilename);
                        ReconnectRequest = true;
                    }


                }
                catch (Exception ex)
                {
                    res = false;
                    LogOCPP.DebugExc(ChargePointID + " Leider unbekannter Parameter: " + dataKey + " = " + dataValue, ex);
                }
            }

            if (res)
                SaveDataKeyValueFileTrigger();


            return res;
        }

        /// <summary>
        /// Accepts "true" or "false" in any letter case. Otherwise the value is read as an integer
        /// that counts as true when above zero: "1" gives true, while "0" and "-3" give false. Text
        /// such as "yes" throws FormatException to the caller.
        /// </summary>
        static bool ParseFlag(string value)
        {
            return bool.TryParse(value, out var flag) ? flag : int.Parse(value, CultureInfo.InvariantCulture) > 0;
        }

        /// <summary>
        /// Writes the settings under the file name for the current identity and logs any failure.
        /// </summary>
        void SaveDataKeyValueFileTrigger()
        {
            try
            {
                var fileName = GetOldFileName();
                SaveDataKeyValueFile(fileName);
            }
            catch (Exception ex)
            {
                LogOCPP.DebugExc(ChargePointID + " UpdateLogFile FAILED", ex);
            }
        }

        /// <summary>
        /// Layout: a version byte, a mode byte and a flags byte, then length-prefixed fields in
        /// this order: heartbeat, sample interval, log level, the double, and three ASCII strings.
        /// LoadDataKeyValueFile reads them back in the same order. Each prefix is one byte, so
        /// every field must fit in 255 bytes.
        /// </summary>
        void SaveDataKeyValueFile(string fileName)
        {
            try
            {
                using (var fle = new FileStream(fileName, FileMode.OpenOrCreate))
                {
                    fle.WriteByte(1); // version

                    fle.WriteByte(UseLlemMode);

                    // Bit values are 1, 2, 4 and 8. For example, offline allowed, remote-once set,
                    // plug-and-charge off and clock-aligned on give 1 + 2 + 8 = 11.
                    var llem = (byte)((AllowOfflineTxForUnknownId ? 1 : 0) + (_sendRemoteOnceUnkwonsIdTag ? 2 : 0) + (UsePlugAndChargeMode ? 4 : 0) + (UseClockalignedMetervalues ? 8 : 0));
                    fle.WriteByte(llem);

                    Write(fle, BitConverter.GetBytes(HeartbeatInterval));
                    Write(fle, BitConverter.GetBytes(MeterValueSampleInterval));
                    Write(fle, BitConverter.GetBytes(LogLevel));
                    Write(fle, BitConverter.GetBytes(UseLlemMax));
                    Write(fle, UseChargePointID);
                    Write(fle, AnonymousIdTag);
                    Write(fle, UseServerHostPath);

                    fle.Flush();
                    fle.Close();
                }

                // The identity may have just changed, so the history path is rebuilt and the open
                // transactions are written to the file for the new identity.
                BuildLogFilePath();
                SaveChargingHistoryFile();
            }
            catch (Exception ex)
            {
                LogOCPP.DebugExc(ChargePointID + " UpdateLogFile FAILED", ex);
            }
        }

        /// <summary>
        /// Layout: a version byte and a count byte, then for each record a length-prefixed 4-byte
        /// key and a flags byte. Only charging records go on to store the token, the tag info as
        /// JSON, the start ticks, the transaction id and, when present, the start meter. The count
        /// is a single byte, so up to 255 records fit.
        /// </summary>
        void SaveChargingHistoryFile()
        {
            try
            {
                using (var fle = new FileStream(_chargingHistoryFile, FileMode.OpenOrCreate))
                {
                    fle.WriteByte(1); // version
                    fle.WriteByte((byte)_connectorHistory.Count);

                    foreach (var ch in _connectorHistory)
                    {
                        Write(fle, BitConverter.GetBytes(ch.Key));

                        // Bit values: 1 charging, 2 available, 4 start meter present. A charging,
                        // available record with a meter writes 7.
                        var flags = (byte)((ch.Value.IsCharging ? 1 : 0) +
                                           (ch.Value.Available ? 2 : 0) +
                                           (ch.Value.StartMeter.HasValue ? 4 : 0));
                        fle.WriteByte(flags);

                        // Charging records are expected to hold a start time and a transaction id,
                        // because both are read with .Value here.
                        if (ch.Value.IsCharging)
                        {
                            Write(fle, ch.Value.ActiveIdToken.ToString());
                            Write(fle, ch.Value.IdTagInfo.ToJSON().ToString());
                            Write(fle, BitConverter.GetBytes(ch.Value.StartTimestamp.Value.Ticks));
                            Write(fle, BitConverter.GetBytes(ch.Value.StartTransId.Value));

                            if (ch.Value.StartMeter.HasValue)
                                Write(fle, BitConverter.GetBytes(ch.Value.StartMeter.Value));
                        }
                    }

                    fle.Flush();
                    fle.Close();
                }
            }
            catch (Exception ex)
            {
                LogOCPP.DebugExc(ChargePointID + " SaveLogHistoryFile FAILED " + _chargingHistoryFile, ex);
            }
        }

        /// <summary>
        /// Reads the layout written by SaveChargingHistoryFile. Records that were not charging are
        /// skipped entirely, so their availability flag is not restored. Charging records create or
        /// overwrite the entry for that connector, and the stop time is left as it is. Any read
        /// error is logged.
        /// </summary>
        void LoadChargingHistoryFile()
        {
            if (!Directory.Exists("i-BOX"))
                return;

            if (string.IsNullOrEmpty(_chargingHistoryFile) || !File.Exists(_chargingHistoryFile))
                return;

            try
            {
                using (var fle = new FileStream(_chargingHistoryFile, FileMode.Open))
                {
                    // Any version other than 1 leaves the file unread.
                    if (fle.ReadByte() == 1) // version
                    {
                        var num = (byte)fle.ReadByte();

                        for (var i = 0; i < num; i++)
                        {
                            var connectorId = BitConverter.ToInt32(Read(fle), 0);

                            var flags = (byte)fle.ReadByte();
                            var isCharging = ((flags & 1) == 1);
                            var availabe = ((flags & 2) == 2);
                            var hasMeter = ((flags & 4) == 4);

                            string idToken = null;
                            string idTagInfo = null;
                            var timeStamp = 0L;
                            var transId = 0UL;
                            ulong meter = 0;
                            if (isCharging)
                            {
                                idToken = ReadString(fle);
                                idTagInfo = ReadString(fle);
                                timeStamp = BitConverter.ToInt64(Read(fle), 0);
                                transId = BitConverter.ToUInt64(Read(fle), 0);

                                if (hasMeter)
                                    meter = BitConverter.ToUInt64(Read(fle), 0);

                                if (!_connectorHistory.ContainsKey(connectorId))
                                    _connectorHistory.Add(connectorId, new ConnectorHistoryICLIENT() { ConnectorId = connectorId });

                                var ch = _connectorHistory[connectorId];
                                ch.Available = availabe;
                                ch.ActiveIdToken = IdToken.Parse(idToken);
                                ch.IdTagInfo = IdTagInfo.Parse(idTagInfo);
                                // Rebuilt from raw ticks, so the value has an unspecified
                                // DateTimeKind even though it was written from UtcNow.
                                ch.StartTimestamp = new DateTime(timeStamp);
                                ch.StartTransId = new Transaction_Id(transId);
                                if (hasMeter)
                                    ch.StartMeter = meter;
                                ch.TransactionChanged = true;
                            }
                        }
                    }

                    fle.Close();
                }
            }
            catch (Exception ex)
            {
                LogOCPP.DebugExc(ChargePointID + " SaveChargingHistoryFile FAILED", ex);
            }
        }

        /// <summary>
        /// Returns true only when the settings file for the current name exists, has version 1, and
        /// holds a charge point ID or host path different from the current one. It then adopts the
        /// stored identity, so the next GetOldFileName can return a different file. A missing
        /// directory or file returns false and leaves the settings unchanged.
        /// </summary>
        bool LoadDataKeyValueFile()
        {
            FileStream fle = default;
            var isChanged = false;

            try
            {
                if (!Directory.Exists("i-BOX"))
                {
                    return isChanged;
                }

                byte flags;

                var fileName = GetOldFileName();

                if (!File.Exists(fileName))
                {
                    return isChanged;
                }

                using (fle = new FileStream(fileName, FileMode.Open))
                {
                    if (fle.ReadByte() == 1) // version
                    {
                        UseLlemMode = (byte)(fle.ReadByte());
                        flags = (byte)(fle.ReadByte());
                        AllowOfflineTxForUnknownId = ((flags & 1) == 1);
                        _sendRemoteOnceUnkwonsIdTag = ((flags & 2) == 2);
                        UsePlugAndChargeMode = ((flags & 4) == 4);
                        UseClockalignedMetervalues = ((flags & 8) == 8);

                        HeartbeatInterval = BitConverter.ToUInt32(Read(fle), 0);
                        MeterValueSampleInterval = BitConverter.ToUInt32(Read(fle), 0);
                        LogLevel = BitConverter.ToInt32(Read(fle), 0);
                        UseLlemMax = BitConverter.ToDouble(Read(fle), 0);

                        var chargePointId = ReadString(fle);
                        AnonymousIdTag = ReadString(fle);
                        var i_BOXServerHostPath = ReadString(fle);

                        // Compared before the assignments below. This result is what drives the
                        // reload loop in the constructor.
                        isChanged = (!chargePointId.Equals(UseChargePointID) ||
                                     !i_BOXServerHostPath.Equals(UseServerHostPath));

                        UseChargePointID = chargePointId;
                        UseServerHostPath = i_BOXServerHostPath;
                    }

                    fle.Close();
                }
            }
            catch (Exception ex)
            {
                LogOCPP.DebugExc(ChargePointID + " CheckLogHistoryFile FAILED", ex);
            }

            return isChanged;
        }

        /// <summary>
        /// Reads one length byte and then that many bytes. At end of stream ReadByte returns -1,
        /// the array allocation throws, and the loaders' catch blocks log the error.
        /// </summary>
        static byte[] Read(FileStream fle)
        {
            var num = fle.ReadByte();
            var data = new byte[num];
            fle.Read(data, 0, num);

            return data;
        }

        /// <summary>
        /// Decodes the bytes as ASCII, the encoding that Write uses.
        /// </summary>
        static string ReadString(FileStream fle)
        {
            var data = Read(fle);
            return System.Text.Encoding.ASCII.GetString(data);
        }

        /// <summary>
        /// Writes a one-byte length followed by the data. The length is cast to byte, so data must
        /// stay within 255 bytes.
        /// </summary>
        static void Write(FileStream fle, byte[] data)
        {
            fle.WriteByte((byte)data.Length);
            fle.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Encoding.ASCII turns characters outside ASCII into '?', so such IDs do not survive a
        /// save and reload.
        /// </summary>
        static void Write(FileStream fle, string str)
        {
            // Zeichenkette enkodieren
            var data = System.Text.Encoding.ASCII.GetBytes(str);
            Write(fle, data);
        }

        /// <summary>
        /// Flags are returned as lowercase "true" or "false". Keys not handled here, including
        /// "LogLevelIDs" and "i-BOXServerHostPathIDs", are answered by base.GetConfigValue.
        /// </summary>
        protected override string GetConfigValue(string dataKey)
        {
            switch (dataKey)
            {
                case "ChargePointIDs":
                    return UseChargePointID;
                case "AllowOfflineTxForUnknownId":
                    return AllowOfflineTxForUnknownId ? "true" : "false";
                case "StartRemoteOnceUnkwonsIdTag":
                    return _sendRemoteOnceUnkwonsIdTag ? "true" : "false";
                case "PlugAndChargeMode":
                    return UsePlugAndChargeMode ? "true" : "false";
                case "AnonymousIdTagIDs":
                    return AnonymousIdTag;
                case "LlemModeIDs":
                    return UseLlemMode.ToString(CultureInfo.InvariantCulture);
                case "LlemMaxIDs":
                    return UseLlemMax.ToString(CultureInfo.InvariantCulture);
                case "ClockAligned":
                    return UseClockalignedMetervalues ? "true" : "false";
                default:
                    {
                        return base.GetConfigValue(dataKey);
                    }
            }
        }

        /// <summary>
        /// Removes the queued stop request by transaction id even when no record holds that id. The
        /// case is only logged.
        /// </summary>
        protected override void ProcessOnClient(StopTransactionResponse response, ref bool sendForward)
        {
            if (response.Request == null)
            {
                LogOCPP.Debug("OCPP_ICLIENT StopTransConnectorHistory not found");
                return;
            }

            if (GetConnectorHistory(response.Request.TransactionId) == null)
            {
                LogOCPP.Debug("OCPP_ICLIENT no ConnectorHistory for TransactionId " + response.Request.TransactionId.ToString() + " removing request anyway");
            }

            var oldRequestFound = RemoveRequest(response.Request.TransactionId.Value, _lastStopTransRequests);

            if (Trace || !oldRequestFound)
                LogOCPP.Debug("OCPP_ICLIENT StopTransaction " + (oldRequestFound ? "accepted for " : "unknown for ") + response.Request.TransactionId.Value.ToString());
        }

        /// <summary>
        /// The cast throws if the old client is of another type. Only the history dictionary,
        /// shared by reference, and Trace are taken over.
        /// </summary>
        public override void CloneSettings(IOCPP_ChargingPoint old)
        {
            var org = (OCPP_ICLIENT)old;
            _connectorHistory = org._connectorHistory;
            Trace = org.Trace;
        }

        /// <summary>
        /// Pushes the record to the first connector with the same id. When no connector matches,
        /// nothing happens.
        /// </summary>
        void OnHistoryChanged(ConnectorHistoryICLIENT history)
        {
            try
            {
                foreach (var connector in OCPP_Connectors)
                {
                    if (connector.ConnectorID == history.ConnectorId)
                    {
                        RefreshHistoryToConnectorStatus(connector, history);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogOCPP.DebugExc(ChargePointID + " OnHistoryChanged FAILED", ex);
            }
        }

        /// <summary>
        /// Connectors of any other type fail the cast. The exception is logged rather than thrown,
        /// so callers carry on.
        /// </summary>
        void RefreshHistoryToConnectorStatus(OCPP_ConnectorBase connector, ConnectorHistoryICLIENT history)
        {
            try
            {
                ((OCPP_ConnectorICLIENT)connector).UpdateFromHistory(history);
            }
            catch (Exception ex)
            {
                LogOCPP.DebugExc(ChargePointID + " OnHistoryChanged FAILED", ex);
            }
        }

        /// <summary>
        /// Never returns null. A missing record is created with only its ConnectorId set and stored
        /// before it is returned.
        /// </summary>
        ConnectorHistoryICLIENT GetConnectorHistory(Connector_Id connectorId)
        {
            if (!_connectorHistory.ContainsKey(connectorId.Value))
            {
                var history = new ConnectorHistoryICLIENT()
                {
                    ConnectorId = connectorId.Value
                };
                _connectorHistory.Add(connectorId.Value, history);

                return history;
            }

            return _connectorHistory[connectorId.Value];
        }

        /// <summary>
        /// Returns the first record holding this transaction id, or null if none does. Unlike the
        /// connector lookup, it never creates a record.
        /// </summary>
        ConnectorHistoryICLIENT GetConnectorHistory(Transaction_Id transactionId)
        {
            foreach (var his in _connectorHistory.Values)
            {
                if (his != null)
                {
                    if (!his.StartTransId.IsNullOrEmpty && his.StartTransId == transactionId)
                    {
                        return his;
                    }
                }
            }

            return null;
        }
    }
}
