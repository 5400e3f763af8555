/*
 * Converts a loaded price timetable into per-period price outputs and summary values for a logic
 * port. Init builds fixed parameter and output connectors. Through the ConnectorCount setter and
 * its change handler, it also builds a variable array of price connectors whose size follows the
 * period mode chosen with ConfigType. RefreshValues drives the main path: it aligns a timer to the
 * period grid, then LoadTarifsFromTimetable converts each timetable entry into its period slot
 * using the exchange factor and surcharges. CalculateConnectorValues then derives the current
 * price, window minimum and maximum, percent position and range, and PublishScheduleIfChanged
 * raises an event with the whole schedule when its content hash differs. Parameter changes and
 * schema start or stop restart the timer through StartStopTimer.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;


namespace Lorralor.Assemble.Model.Ports.Logic
{
    public class EntsoEPortMfc: TimetablePortBaseMfc, IPricePublisher, ISerializeMfc, IDisposable
    {
        /// <summary>
        /// Upper bound for period indexes; GetResolution derives the price connector count of each
        /// mode from it.
        /// </summary>
        private const int MaxPeriods = 200;
        private const int PriceDecimals = 3;
        private const int PercentDecimals = 1;
        /// <summary>
        /// Value limits shared by every price connector and by the current, minimum and maximum
        /// price outputs.
        /// </summary>
        private const double MinPriceValue = -10000.0;
        private const double MaxPriceValue = 10000.0;

        /// <summary>
        /// Period length set from GetResolution; every period index and published timestamp is
        /// computed from it.
        /// </summary>
        public int MinutesOfPeriod
        {
            get
            {
                return _ptt.MinutesOfPeriod;
            }
        }

        /// <summary>
        /// Befüllt den PriceSchedule-Block und meldet ihn bei Änderungen
        /// </summary>
        private void PublishScheduleIfChanged(bool forced)
        {
            // Copying the event keeps the null check and the call on the same delegate; with no
            // subscriber nothing is built and the stored hash stays as it was.
            var handler = PriceScheduleChanged;
            if (handler == null) return;

            var periods = Prices != null ? Prices.Length : 0;
            // Nothing is published while there are no price connectors or the period length is not
            // positive.
            if (periods <= 0 || _ptt.MinutesOfPeriod <= 0) return;

            // The schedule array is reused and only reallocated when its length differs, so
            // subscribers get the same args object each time with its entries overwritten.
            if (_ptt.Schedules.Length != periods)
            {
                _ptt.Schedules =  new Schedule[periods];
                for (int i = 0; i < periods; i++) _ptt.Schedules[i] = new Schedule();
            }

            var ex = (byte)ExchangeRate.Value.Value;
            // The hash covers period length, exchange-rate byte and every timestamp and price, so
            // a change in any of them leads to a publish on the next unforced call.
            int hash = 17;
            hash = hash * 31 + _ptt.MinutesOfPeriod;
            hash = hash * 31 + ex.GetHashCode();

            for (int i = 0; i < periods; i++)
            {
                // Timestamps come from _beginOfDayUtc, so it has to be set before this runs; with
                // 15-minute periods, entry 10 gets day begin plus 150 minutes.
                var ts = _beginOfDayUtc.AddMinutes(i * _ptt.MinutesOfPeriod);
                _ptt.Schedules[i].Timestamp = ts;
                hash = hash * 31 + ts.Ticks.GetHashCode();

                var price = Prices[i].Value;
                if (price.HasValue)
                {
                    var dec = (decimal)price.Value;
                    _ptt.Schedules[i].Value = (double)dec;
                    hash = hash * 31 + dec.GetHashCode();
                }
                else
                {
                    _ptt.Schedules[i].Value = null;
                    hash = hash * 31 + 1314212940; // marker for null
                }
            }

            // The new hash is stored before the handler runs, so an unforced call made from the
            // handler with unchanged values publishes nothing.
            if (forced || hash != _lastPublishedHash)
            {
                _lastPublishedHash = hash;
                handler(this, _ptt);
            }
        }

        /// <summary>
        /// Publishes the current schedule regardless of the hash, using the day begin stored by the
        /// last RefreshValues.
        /// </summary>
        public void TriggerPriceScheduleChangedForCurrentValues()
        {
            PublishScheduleIfChanged(forced: true);
        }
        #region variables
        public event EventHandler<EntsoEPriceScheduleChangedEventArgs> PriceScheduleChanged;
        /// <summary>
        /// One connector per period, index 0 being the first period of the UTC day; the array is
        /// passed by reference to ManageMultiPortConnector whenever ConnectorCount changes.
        /// </summary>
        public PortConnector[] Prices = new PortConnector[0];

        /// <summary>
        /// Event args reused for every publish; its MinutesOfPeriod is the period length all period
        /// arithmetic in this class uses.
        /// </summary>
        private EntsoEPriceScheduleChangedEventArgs _ptt = new EntsoEPriceScheduleChangedEventArgs(1, 60, new Schedule[0]);
        /// <summary>
        /// Hash of the last published schedule; 0 until the first publish.
        /// </summary>
        private int _lastPublishedHash = 0;
        private PortConnector EICCode;
        private PortConnector ExchangeRate;
        private PortConnector SurchargePercent;
        private PortConnector SurchargeAmount;
        private PortConnector LimitLow;
        private PortConnector LimitHigh;
        private PortConnector FromPeriod;
        private PortConnector NumberOfPeriods;

        private PortConnector CurrentPrice;
        private PortConnector CurrentPercent;
        private PortConnector CurrentRange;
        private PortConnector MinPrice;
        private PortConnector MaxPrice;
        private PortConnector MinPeriod;
        private PortConnector MaxPeriod;
        private PortConnector CurrentPeriod;
        private PortConnector TimetableName;

        /// <summary>
        /// Factor applied to timetable prices: 1 when the exchange rate is 0, 0.1 when it is
        /// greater than 0; it is never 0, so UpdateExchangeRate can divide by the old factor.
        /// </summary>
        private decimal _currentExchangeRate = Decimal.One;
        private EntsoeTimeResolutions _timeResolution = EntsoeTimeResolutions.PT60M;
        /// <summary>
        /// Start of the UTC day for published timestamps; RefreshValues sets it after the prices
        /// are loaded.
        /// </summary>
        private DateTime _beginOfDayUtc;
        /// <summary>
        /// Format version written first by Serialize; DeSerialize accepts only 1.
        /// </summary>
        private byte _versionNumber = 1;
        /// <summary>
        /// ConfigType last applied; the config handler compares against it and restores it when a
        /// mode change is refused.
        /// </summary>
        private byte _currentConfigType;
        /// <summary>
        /// Index after the last timetable entry as returned by LoadTarifsFromTimetable;
        /// CalculateConnectorValues fills gaps only below it.
        /// </summary>
        private int _loadedPeriods;
        #endregion

        public EntsoEPortMfc(FunctionBlockMfc fb, UInt16 iFBAddress) : base(fb, iFBAddress, PortTypes.EntsoE)
        {
            Init();
        }

        private void Init()
        {
            ConfigChanged += EntsoEPortMfc_ConfigChanged;
            CanChangeConfig = true;

            // Parameter connectors use addresses 0xFE and 0x0B to 0x11 and are stored to flash;
            // outputs use 1 and 0x12 to 0x1A, and price connectors start at 0x20.
            EICCode = new PortConnector(this, 0xFE, false, false, PortConnectorValueTypes.String);
            EICCode.CanChangeLimits = false;
            EICCode.Send2Flash = true;
            EICCode.Value = new DoubleN("10YAT-APG------L1");
            EICCode.IsImportantForLogic = true;

            // The exchange rate ranges 0 to 1 and is only tested for being greater than 0 in
            // UpdateExchangeRate.
            ExchangeRate = new PortConnector(this, 0x0B, false, false, new PortConnectorValues(PortConnectorValueTypes.NumberUInt8, 0, 0, 1));
            ExchangeRate.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };
            ExchangeRate.CanChangeLimits = false;
            ExchangeRate.Send2Flash = true;
            ExchangeRate.Value = 0;

            // Both surcharges accept -100 to 100, but LoadTarifsFromTimetable applies them only
            // when greater than 0.
            SurchargePercent = new PortConnector(this, 0x0C, false, false, new PortConnectorValues(PortConnectorValueTypes.NumberUInt8, PercentDecimals, -100, 100));
            SurchargePercent.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };
            SurchargePercent.CanChangeLimits = false;
            SurchargePercent.Send2Flash = true;

            SurchargeAmount = new PortConnector(this, 0x0D, false, false, new PortConnectorValues(PortConnectorValueTypes.NumberUInt8, PriceDecimals, -100, 100));
            SurchargeAmount.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };
            SurchargeAmount.CanChangeLimits = false;
            SurchargeAmount.Send2Flash = true;

            // The percent limits default to 30 and 70 and split CurrentPercent into range 1, 2 or
            // 3 in CalculateConnectorValues.
            LimitLow = new PortConnector(this, 0x0E, false, false, new PortConnectorValues(PortConnectorValueTypes.NumberUInt8, PercentDecimals, 0, 100));
            LimitLow.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };
            LimitLow.CanChangeLimits = false;
            LimitLow.Send2Flash = true;
            LimitLow.Value = 30;

            LimitHigh = new PortConnector(this, 0x0F, false, false, new PortConnectorValues(PortConnectorValueTypes.NumberUInt8, PercentDecimals, 0, 100));
            LimitHigh.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };
            LimitHigh.CanChangeLimits = false;
            LimitHigh.Send2Flash = true;
            LimitHigh.Value = 70;

            // FromPeriod and NumberOfPeriods select the window for minimum and maximum;
            // NumberOfPeriods defaults to 49, the connector count of the 60-minute mode.
            FromPeriod = new PortConnector(this, 0x10, false, false, new PortConnectorValues(PortConnectorValueTypes.NumberUInt8, 0, 0, MaxPeriods));
            FromPeriod.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };
            FromPeriod.CanChangeLimits = false;
            FromPeriod.Send2Flash = true;
            FromPeriod.Value = 0;

            NumberOfPeriods = new PortConnector(this, 0x11, false, false, new PortConnectorValues(PortConnectorValueTypes.NumberUInt8, 0, 1, MaxPeriods));
            NumberOfPeriods.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };
            NumberOfPeriods.CanChangeLimits = false;
            NumberOfPeriods.Send2Flash = true;
            NumberOfPeriods.Value = 49;

            Current = new PortConnector(this, 1, false, true, PortConnectorValueTypes.String);

            CurrentPrice = new PortConnector(this, 0x12, false, true, new PortConnectorValues(PortConnectorValueTypes.NumberUInt8, PriceDecimals, MinPriceValue, MaxPriceValue));
            CurrentPercent = new PortConnector(this, 0x13, false, true, new PortConnectorValues(PortConnectorValueTypes.NumberUInt8, PercentDecimals, 0, 100));
            CurrentPercent.CanChangeLimits = false;
            CurrentRange = new PortConnector(this, 0x14, false, true, new PortConnectorValues(PortConnectorValueTypes.NumberUInt8, 0, 1, 3));
            CurrentRange.CanChangeLimits = false;
            MinPrice = new PortConnector(this, 0x15, false, true, new PortConnectorValues(PortConnectorValueTypes.NumberUInt8, PriceDecimals, MinPriceValue, MaxPriceValue));
            MaxPrice = new PortConnector(this, 0x16, false, true, new PortConnectorValues(PortConnectorValueTypes.NumberUInt8, PriceDecimals, MinPriceValue, MaxPriceValue));
            MinPeriod = new PortConnector(this, 0x17, false, true, new PortConnectorValues(PortConnectorValueTypes.NumberUInt8, 0, 0, MaxPeriods)) { CanChangeLimits = false };
            MaxPeriod = new PortConnector(this, 0x18, false, true, new PortConnectorValues(PortConnectorValueTypes.NumberUInt8, 0, 0, MaxPeriods)) { CanChangeLimits = false };
            CurrentPeriod = new PortConnector(this, 0x19, false, true, new PortConnectorValues(PortConnectorValueTypes.NumberUInt8, 0, 0, MaxPeriods)) { CanChangeLimits = false };

            // Not stored to flash; TimetableLoaded sets it to the loaded name or to Failure.
            TimetableName = new PortConnector(this, 0x1A, false, true, PortConnectorValueTypes.String) { CanChangeLimits = false, Send2Flash = false };

            /* für (fast) alle PortConnectors gibt es viele, ungenutzte Instanzen dieser Objekte. Deshalb 
             * werden sie beim (Re-)Laden der Einstellungen gespeichert und später zugewiesen.
             * Wenn die Liste nach dem Laden, aber vor dem manuellen speichern der Daten nicht mehr übereinstimmt,
             * dann kann es unschöne Folgen haben...
             */
            ConnectorList.Add(EICCode);
            ConnectorList.Add(ExchangeRate);
            ConnectorList.Add(SurchargeAmount);
            ConnectorList.Add(SurchargePercent);
            ConnectorList.Add(LimitLow);
            ConnectorList.Add(LimitHigh);
            ConnectorList.Add(FromPeriod);
            ConnectorList.Add(NumberOfPeriods);
            ConnectorList.Add(Current);
            ConnectorList.Add(TimetableName);
            ConnectorList.Add(CurrentPrice);
            ConnectorList.Add(CurrentPercent);
            ConnectorList.Add(CurrentRange);
            ConnectorList.Add(MinPrice);
            ConnectorList.Add(MaxPrice);
            ConnectorList.Add(MinPeriod);
            ConnectorList.Add(MaxPeriod);
            ConnectorList.Add(CurrentPeriod);
            // Subscribed before ConnectorCount is assigned below, so that assignment creates the
            // price connectors and the schedule array.
            ConnectorCountChanged += EntsoEPortMfc_ConnectorCountChanged;
            // ConfigType 0 is the 60-minute mode, so a fresh port starts with 49 price connectors.
            ConfigType = 0;
            EntsoeTimeResolutions tr = GetResolution(out int dm, out ushort cc);
            _currentConfigType = ConfigType;
            _ptt.MinutesOfPeriod = dm;
            _timeResolution = tr;
            // Connectoranzahl muss tatsächlich verändert werden (Adressraum - Versionsverwaltung)
            ConnectorCount = cc;
        }

        /// <summary>
        /// Assigning the current value again raises nothing; only a real change signals
        /// ConnectorCountChanged, which rebuilds the price connectors.
        /// </summary>
        public override ushort ConnectorCount
        {
            get
            {
                return base.ConnectorCount;
            }
            set
            {
                // Dies hat einen Zusammenhang zu Serialize()... 
                // es muss sichergestellt werden, dass die PortConnectoren nach dem laden der DevCfg vorhanden sind!
                // this ist auch ein Sonderfall, da schon bei Programmstart (vor dem laden der Router-CFG) ein Wert gesetzt wird!
                if (value != _connectorCount)
                {
                    _connectorCount = value;
                    SignalConnectorCountChanged();
                }
            }
        }
        /// <summary>
        /// A mode change is refused by restoring the old ConfigType when the new mode has fewer
        /// connectors and any price connector is connected; growing is always allowed. Example:
        /// going from 15 minutes (196 connectors) to 60 minutes (49) is refused while one of them
        /// is connected.
        /// </summary>
        private void EntsoEPortMfc_ConfigChanged(object sender)
        {
            if (_currentConfigType != ConfigType)
            {
                // Wenn die PortConnectoren schon einmal verbunden worden sind, darf der Anzahl nicht verändert werden!
                EntsoeTimeResolutions tr = GetResolution(out int dm, out ushort cc);
                if (cc < Prices.Length)
                {
                    bool konnektiert = false;
                    for (int i = 0; i < Prices.Length; i++)
                    {
                        if (Prices[i] != null)
                        {
                            if (Prices[i].IsConnected)
                            {
                                konnektiert = true;
                                break;
                            }
                        }
                    }
                    if (konnektiert)
                    {
                        ConfigType = _currentConfigType;
                        return;
                    }
                }

                // Period length and resolution are stored before ConnectorCount, so the rebuilt
                // connectors and RefreshValues already use the new grid.
                _currentConfigType = ConfigType;
                _ptt.MinutesOfPeriod = dm;
                _timeResolution = tr;
                ConnectorCount = cc;
                RefreshValues();
            }
        }

        public override void OnFreigabeChanged()
        {
            // Für Performance-Verbesserung ist erstmal nur das "Run" interessant...
            StartStopTimer("OnFreigabeChanged", 100);
        }

        /// <summary>
        /// The factor is updated before the timer starts, so prices loaded after start use it.
        /// </summary>
        public override void SchemaStarted()
        {
            // um variable Division zu vermeiden, gibt es im Hintergrund nun einen regelmäßig aktualsisierten Faktor
            UpdateExchangeRate();
            StartStopTimer("SchemaStarted", 100);
        }
        public override void SchemaStopping()
        {
            // Performance-Verbesserung: 
            StartStopTimer("SchemaStopping", 100);
        }

        /// <summary>
        /// Detaches both handlers first, then disposes the price connectors and each fixed
        /// connector, and the base last.
        /// </summary>
        public override void Dispose()
        {
            // zur Sicherheit....
            DisposeTimetableWatcher();
            ConfigChanged -= EntsoEPortMfc_ConfigChanged;
            ConnectorCountChanged -= EntsoEPortMfc_ConnectorCountChanged;
            DisposeConnectors(Prices);
            DisposeConnector(ref CurrentPeriod);
            DisposeConnector(ref MaxPeriod);
            DisposeConnector(ref MinPeriod);
            DisposeConnector(ref MaxPrice);
            DisposeConnector(ref MinPrice);
            DisposeConnector(ref CurrentRange);
            DisposeConnector(ref CurrentPercent);
            DisposeConnector(ref CurrentPrice);
            DisposeConnector(ref Current);
            DisposeConnector(ref TimetableName);
            DisposeConnector(ref NumberOfPeriods);
            DisposeConnector(ref FromPeriod);
            DisposeConnector(ref LimitHigh);
            DisposeConnector(ref LimitLow);
            DisposeConnector(ref SurchargePercent);
            DisposeConnector(ref SurchargeAmount);
            DisposeConnector(ref EICCode);
            base.Dispose();
        }

        private void EntsoEPortMfc_ConnectorCountChanged(object sender)
        {
            // The schedule array follows ConnectorCount here as well as in
            // PublishScheduleIfChanged, each entry a fresh Schedule.
            if (_ptt.Schedules.Length != ConnectorCount)
            {
                _ptt.Schedules = new Schedule[ConnectorCount];
                for (int i = 0; i < ConnectorCount; i++)
                {
                    _ptt.Schedules[i] = new Schedule();
                }
            }
            // Price connectors for new indexes come from CreateTimevaluePortCon.
            ManageMultiPortConnector(ref Prices, CreateTimevaluePortCon);
            StartStopTimer("ConnectorCountChanged", 100);
        }

        private PortConnector CreateTimevaluePortCon(int iConIndex)
        {
            // The address is 0x20 plus index; the largest count, 196, ends at 0x20 + 195 = 227,
            // still within a byte. Price connectors are not stored to flash.
            return new PortConnector(this, (byte)(0x20 + iConIndex), false, true, new PortConnectorValues(PortConnectorValueTypes.NumberUInt8, PriceDecimals, MinPriceValue, MaxPriceValue)) { Send2Flash = false };
        }
        public override void ConnectorValueChanged(PortConnector connector)
        {
            try
            {
                base.ConnectorValueChanged(connector);
                // Parameter reactions happen only while enabled, with the schema running and for
                // parameter connectors; otherwise only the base handling runs.
                if (FreigabeEuI && FunctionBlock != null && FunctionBlock.Schema.IsRunning && connector.IsParameter)
                {
                    if (connector == EICCode)
                    {
                        // Bei einem neuen EICCode muss auch am Ende eine neue Tarifdatei zugewiesen werden
                        SetTimetableParameters();
                    }
                    else if (connector == ExchangeRate)
                    {
                        // The factor changes before the timer restarts, so the reload uses it.
                        UpdateExchangeRate();
                        StartStopTimer("ExchangeRate", 100);
                    }
                    else
                    {
                        StartStopTimer("Parameter", 100);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are reported for the connector instead of being thrown to the caller.
                MsgMfc.SendCVCException(connector, ex);
            }
        }

        // Hilfsfunktion für den Umrechnungsfaktor der Preise
        private void UpdateExchangeRate()
        {
            // SurchargeAmount is rescaled by new over old factor to stay in the unit of the
            // converted prices. Example: amount 5 with factor 1 and the rate set above 0 gives 5 *
            // 0.1 / 1 = 0.5; setting the rate back to 0 gives 0.5 * 1 / 0.1 = 5.
            decimal oldRate = _currentExchangeRate;
            // The rate byte is also copied into the event args for subscribers.
            _ptt.ExchangeRate = (byte)ExchangeRate.Value.Value;
            if (ExchangeRate.Value.HasValueGT0)
            {
                _currentExchangeRate = 0.1m;
            }
            else
            {
                // toggle between 0 and GT0 will lead to a standardized "1:1" factor and is helpful if someone toggles this
                _currentExchangeRate = Decimal.One;
            }
            // Division mit Variable würde auf manchen Systemen zu langsam sein.... deswegen einen Faktor ausrechnen
            if (SurchargeAmount.Value.HasValue)
            {
                SurchargeAmount.Value = (double)((decimal)SurchargeAmount.Value.Value * _currentExchangeRate / oldRate);
            }
        }

        /// <summary>
        /// bei Änderung der EICCodes, des Zeitspeicherung (€ cent) etc müssen auch die Zeitfunktionen angepasst werden
        /// </summary>
        private void SetTimetableParameters()
        {
            // An unknown code falls back to the code kept in DeviceValue, which has the form
            // code.resolution.
            AreaItem ai = EntsoeAreas.GetAreaByDomain(EICCode.Value.ToString());
            if (ai == null)
            {
                // Hat der Anwender wahrscheinlich schon wieder zurückgesetzt....
                if (!string.IsNullOrWhiteSpace(DeviceValue))
                {
                    // Only a value with exactly one dot splits into two parts and is restored.
                    string[] oldParameter = DeviceValue.Split('.');
                    if (oldParameter.Length == 2)
                    {
                        EICCode.Value = new DoubleN(oldParameter[0]);
                    }
                }
            }
            else
            {
                // Wird alles benötigt um im Editor den Verband anbieten zu können...
                TimetablePrefixValue = "ENTSOE";
                MethodValue = "setPrice";

                // Example: in the 15-minute mode the device string is the domain followed by
                // ".PT15M".
                DeviceValue = ai.Domain + "." + _timeResolution.ToString();
            }
        }
        /// <summary>
        /// A missing timetable sets TimetableName to Failure; otherwise the entry spacing is
        /// compared to the period length, and a mismatch is only logged.
        /// </summary>
        protected override void TimetableLoaded()
        {
            if (_timetable == null)
            {
                if (TimetableName != null)
                {
                    TimetableName.Value = NullReasons.Failure;
                }
            }
            else
            {
                if (TimetableName != null)
                {
                    TimetableName.Value = new DoubleN(TimetableNameLoaded);
                }
                // im Prinzip nicht nötig... aber...schon da
                if (_timetable.Schedules.Count > 1)
                {
                    TimetableManager.GetDeltaTotalMinutes(_timetable, out double tt1, out double tt2);
                    if (_ptt.MinutesOfPeriod != (int)tt1)
                    {
                        LogMfc.Debug("TimetableLoaded " + _timetable.Device + " DeltaMinutes mismatch: use=" + _ptt.MinutesOfPeriod + " has=" + (int)tt1);
                    }
                    // The timer restarts only for timetables with more than one entry.
                    StartStopTimer("TimetableLoaded", 100);
                }
            }
        }

        /// <summary>
        /// Unknown ConfigType values fall into the 60-minute case. Counts: 200 - 4 = 196, 196 / 2 =
        /// 98 and (200 - 2) / 4 = 49 by integer division, each covering 49 hours.
        /// </summary>
        private EntsoeTimeResolutions GetResolution(out int deltaMinutes, out UInt16 connectorCount)
        {
            switch (ConfigType)
            {
                case 1: // mode15Min:
                    deltaMinutes = 15;
                    connectorCount = MaxPeriods - 4;
                    return EntsoeTimeResolutions.PT15M;
                case 2: // mode30Min:
                    deltaMinutes = 30;
                    connectorCount = (MaxPeriods - 4) / 2;
                    return EntsoeTimeResolutions.PT30M;
                case 0: // mode60Min:
                default:
                    deltaMinutes = 60;
                    connectorCount = (MaxPeriods - 2) / 4;
                    return EntsoeTimeResolutions.PT60M;
            }
        }

        /// <summary>
        /// The Timetable has been loaded --> the prices have to be rereated and the timer has to be set
        /// </summary>
        protected override bool RefreshValues()
        {
            // Returns true only when a timetable was present and the timer was set.
            bool bReturn = false;
            if (Prices.Length < 1)
            {
                if (Trace) { LogMfc.Debug("RefreshValues " + Name + " wo. Prices"); }
                return bReturn;
            }

            if (_timetable == null)
            {
                if (Trace) { LogMfc.Debug("RefreshValues " + Name + " wo. Timetable"); }
                // Datei kann beim Start (noch) nicht gefunden werden
                for (int i = 0; i < Prices.Length; i++)
                {
                    // Without a timetable every price is marked Init, and no outputs or schedule
                    // are updated.
                    Prices[i].Value = (DoubleN)NullReasons.Init;
                }
            }
            else
            {
                // Die Trace-Anzeige ist beim initialen Laden beider Zeiten noch nicht aktiv
                if (Trace) { LogMfc.Debug("RefreshValues " + _timetable.Device + " for " + Prices.Length + " prices.."); }

                // Verwendet die Zeit des letzten Schema-Tick (oder sonst die Systemzeit)
                FunctionBlock.Schema.GetBeginOfDayAndCurrentTime(out DateTime dayBegin, out DateTime currentTime);

                // The period length in seconds: 60 minutes gives 3600.
                int periodSeconds = _ptt.MinutesOfPeriod * 60;
                // The index of the current period decides the alignment of the timer.
                int iPeriod = GetPeriodFromTime(dayBegin, currentTime);

                SetClockAllignedTimer(periodSeconds, iPeriod, out int wait);
                bReturn = true;

                // Period 0 is the first period of the UTC day.
                _loadedPeriods = LoadTarifsFromTimetable(dayBegin);
                // Must follow the load, since it reads Prices and _loadedPeriods.
                CalculateConnectorValues(dayBegin, currentTime);
                // Published timestamps begin at the start of the day.
                _beginOfDayUtc = dayBegin;
                // vollständiges Timetable an Logik senden
                PublishScheduleIfChanged(forced: false);
            }
            return bReturn;
        }

        /// <summary>
        /// Each entry is mapped to a period by its timestamp; entries outside 0 to Prices.Length -
        /// 1 are skipped, and periods whose local time is not before the day after tomorrow become
        /// Unknown.
        /// </summary>
        private int LoadTarifsFromTimetable(DateTime beginOfDayUtc)
        {
            if (_timetable == null)
            {
                return 0;
            }
            int iPeriod = 0;
            int iReturns;
            // 2021-04-06: Beginn ab "Jetzt" Tage liegen nicht mehr im lokalen Tag, sondern im UTC-Tag: !!!!
            // Ohne Zeitdifferenz zwischen EICCode-Tarifdatei der Länder!
            foreach (var sc in _timetable.Schedules)
            {
                iPeriod = GetPeriodFromTime(beginOfDayUtc, sc.Timestamp);
                if (iPeriod >= 0 && iPeriod < Prices.Length)
                {
                    if (FunctionBlock.Schema.IsLocalTimeOfPeriodBeforeDayAfterTomorrow(iPeriod, _ptt.MinutesOfPeriod))
                    {
                        if (sc.Value.HasValue)
                        {
                            // Example: raw 80 with factor 0.1 gives 8; a 20 percent surcharge adds
                            // 1.6 to reach 9.6; an amount of 0.5 gives 10.1. Surcharges that are 0
                            // or negative are not applied.
                            decimal ep = ((decimal)sc.Value.Value * _currentExchangeRate);
                            // SurchargePercent ist immer irgendwas, aber nie NAN, weil die Logik keine NANs haben mag!
                            if (SurchargePercent.Value.HasValueGT0)
                            {
                                ep += ep * (decimal)SurchargePercent.Value.Value / 100m;
                            }
                            if (SurchargeAmount.Value.HasValueGT0)
                            {
                                ep += (decimal)SurchargeAmount.Value.Value;
                            }
                            Prices[iPeriod].Value = (double)ep;
                        }
                        else
                        {
                            // ohne Wert auch ohne Surcharge, also kein Value
                            Prices[iPeriod].Value = NullReasons.Failure;
                        }
                    }
                    else
                    {
                        // Wenn noch keine Daten zur Verfügung ist 
                        Prices[iPeriod].Value = NullReasons.Unknown;
                    }
                }
            }
            // iPeriod holds the period of the last entry, even if that was out of range; the
            // result is the period after it, and every period from there on is set Unknown.
            if (iPeriod < 0)
            {
                iPeriod = 0;
            }
            else
            {
                iPeriod++;
            }
            // 2022-11-18: Preise werden nur noch einmal am Tag geladen.... 
            // Jetzt können die CalculateConnector sowohl die ungenutzen Perioden als auch die nicht vorhandenen
            // Perioden (bei 1h vor 15min) als unbekannt immer erkennen.
            iReturns = iPeriod;
            for (; iPeriod < Prices.Length; iPeriod++)
            {
                Prices[iPeriod].Value = NullReasons.Unknown;
            }
            return iReturns;
        }

        /// <summary>
        /// The current period index selects CurrentPrice, and FromPeriod and NumberOfPeriods bound
        /// the window. Example: 49 prices, FromPeriod 10, NumberOfPeriods 24 gives min(39, 24) = 24
        /// periods, 10 to 33.
        /// </summary>
        private void CalculateConnectorValues(DateTime beginOfDayUtc, DateTime currentTimeUtc)
        {
            int currentMinutes = GetPeriodFromTime(beginOfDayUtc, currentTimeUtc);

            CurrentPeriod.Value = currentMinutes;
            CurrentPrice.Value = Prices[currentMinutes].Value;

            // Auf dem Port sind die Grenzen nicht gesetzt... der Anwender muss etwas einstellen.
            int iFrom = 0;
            if (FromPeriod.Value.HasValue)
            {
                iFrom = (int)FromPeriod.Value.Value;
            }
            int iNumber = Prices.Length - iFrom;
            if (NumberOfPeriods.Value.HasValue)
            {
                if (NumberOfPeriods.Value.Value < iNumber)
                {
                    iNumber = (int)NumberOfPeriods.Value.Value;
                }
            }
            int iUntil = iFrom + iNumber;
            if (iUntil > Prices.Length)
            {
                iUntil = Prices.Length;
            }

            // With these start values, dblMax >= dblMin holds only after at least one price was
            // found.
            double dblMin = double.MaxValue;
            double dblMax = double.MinValue;
            int iMinPeriod = 0;
            int iMaxPeriod = 0;
            for (int i = iFrom; i < iUntil; i++)
            {
                if (Prices[i].Value.HasValue)
                {
                    double value = Prices[i].Value.Value;
                    // Strict comparisons keep the earliest period on ties.
                    if (value > dblMax)
                    {
                        dblMax = value;
                        iMaxPeriod = i;
                    }
                    if (value < dblMin)
                    {
                        dblMin = value;
                        iMinPeriod = i;
                    }
                }
                else if (i < _loadedPeriods)
                {
                    // bei einstündigem Wert auf 15 Min Ports: Wert davor wiederholen innerhalb der gültigen Tariflänge
                    if (i > 0)
                    {
                        // Gaps below _loadedPeriods take the previous period's value, which
                        // carries over several gaps inside the window; the copied value is not
                        // counted for minimum and maximum in this pass.
                        var prev = Prices[i - 1].Value;
                        if (prev.HasValue)
                        {
                            Prices[i].Value = prev;
                        }
                    }
                }
            }

            if (dblMax >= dblMin)
            {
                // Nur wenn auch Min und Max einen gültigen Wert hat, dann output aller Werte übernehmen
                MinPrice.Value = dblMin;
                MinPeriod.Value = iMinPeriod;
                MaxPrice.Value = dblMax;
                MaxPeriod.Value = iMaxPeriod;

                if (CurrentPrice.Value.HasValue)
                {
                    // When all prices in the window are equal, the percent is 0. Example: min
                    // 5, max 15, current 8 gives (8 - 5) / 10 * 100 = 30.
                    double percent = dblMax > dblMin ? (CurrentPrice.Value.Value - dblMin) / (dblMax - dblMin) * 100 : 0;
                    CurrentPercent.Value = percent;

                    // Range reagiert auf beide Limits per Definition
                    if (LimitLow.Value.HasValueGT0)
                    {
                        // The low limit is checked first, so with overlapping limits a percent
                        // inside both gives 1. Example with 30 and 70: 25 gives 1, 50 gives 2, 80
                        // gives 3. A limit of 0 is ignored.
                        if (percent <= LimitLow.Value.Value)
                        {
                            CurrentRange.Value = 1;
                            return;
                        }
                    }
                    if (LimitHigh.Value.HasValueGT0)
                    {
                        if (percent >= LimitHigh.Value.Value)
                        {
                            CurrentRange.Value = 3;
                            return;
                        }
                    }

                    CurrentRange.Value = 2;
                }
                else
                {
                    CurrentPercent.Value = NullReasons.Failure;
                    CurrentRange.Value = NullReasons.Failure;
                }
            }
            else
            {
                // Wenn Tarifdaten leer sind
                MinPrice.Value = NullReasons.Failure;
                MaxPrice.Value = NullReasons.Failure;
                MinPeriod.Value = NullReasons.Failure;
                MaxPeriod.Value = NullReasons.Failure;
                CurrentPercent.Value = NullReasons.Failure;
            }
        }

        /// <summary>
        /// 600000000 ticks are one minute. Example with 15-minute periods: 2 hours 40 minutes after
        /// day begin is 160 minutes, and 160 / 15 truncates to period 10.
        /// </summary>
        private int GetPeriodFromTime(DateTime beginOfDayUtc, DateTime currentTimeUtc)
        {
            // Ticks = 100nanoSeconds = 60 Seconds * 10.000.000
            return (int)((currentTimeUtc.Ticks - beginOfDayUtc.Ticks) / (_ptt.MinutesOfPeriod * 600000000L));
        }
        #region Implement ISerializeMfc

        /// <summary>
        /// Writes the version byte before the base data; DeSerialize reads them in the same order.
        /// </summary>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(_versionNumber);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // Other versions throw; after loading, SetTimetableParameters rebuilds the device
            // string from the loaded EIC code and the current resolution.
            byte bVersion = (byte)stream.ReadByte();
            if (bVersion == 1) base.DeSerialize(serializer, stream); else throw new NotSupportedException("EntsoEPortMfc can't DeSerialize VersionNumber=" + bVersion);
            SetTimetableParameters();
        }
        #endregion
    }
}
