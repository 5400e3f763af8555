/*
 * Accumulates impulse counts into a running total on Summary and a rate per minute on Current,
 * averaged over a sliding time window of DeltaTime seconds. Each accepted impulse is scaled by
 * ImpulsValue and Faktor. It is enqueued as a TimedValue, and the window sums are updated.
 * Calculate then drops entries whose TicksOut has passed and derives the rate from what is left.
 * Restarts on schema start or stop, on disable or on reset clear the window and record a restart
 * time. Until one full window has passed after a restart, Current reports NoData. Most state
 * changes run under the port monitor.
 */
using System;
using System.Linq;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    /// <summary>
    /// Impulse summieren und den Wert pro Minute berechnen.
    /// </summary>
    public class SummaryPortMfc : LogicPortBaseMfc, ITimedGetValue, ISerializeMfc, IDisposable
    {
        /// <summary>
        /// Connector IDs; IgnoreSmaller (21) is the ID that SetSerializeCompatiblity looks up
        /// directly.
        /// </summary>
        public enum Connectors : byte
        {
            /// <summary>
            /// Ausgang
            /// </summary>
            Current = 1,
            /// <summary>
            /// erlaubt
            /// </summary>
            Freigabe = 2,
            /// <summary>
            /// Eingang Impuls
            /// </summary>
            Impulse = 11,
            /// <summary>
            /// Faktor
            /// </summary>
            Faktor = 12,
            /// <summary>
            /// Zeitperiode in Sekundnen
            /// </summary>
            DeltaTime = 13,
            /// <summary>
            /// Summenausgang
            /// </summary>
            Summary = 14,
            /// <summary>
            /// Multiplizierend auf jeden Impuls.
            /// </summary>
            ImpulsValue = 15,
            /// <summary>
            ///  Using an input pin to reset all acumulate 
            /// </summary>
            Reset = 19,
            IgnoreSmaller = 21,
        }

        /// <summary>
        /// Werttyp
        /// </summary>
        public enum SummaryPortTypes : byte
        {
            /// <summary>
            /// Stored in ConfigType: 0 reads Impulse as a rising counter, 1 takes each reading as
            /// the increment itself.
            /// </summary>
            ImpulseTotal = 0,
            ImpulseDelta = 1
        }

        /// <summary>
        /// Alle zu berücksichtigenden Werte.
        /// </summary>
        private TimedValueQueue _timedList;

        /// <summary>
        /// Impulse is the input, and Faktor and ImpulsValue scale it. DeltaTime sets the window
        /// length, Summary is the total and Reset clears it.
        /// </summary>
        public PortConnector Impulse,
            Faktor,
            DeltaTime,
            Summary,
            ImpulsValue,
            Reset;


        /// <summary>
        /// Yes/No switch that decides whether a counter reading that is not higher than the last
        /// one replaces the stored baseline.
        /// </summary>
        private PortConnector _ignoreSmaller;

        /// <summary>
        /// Zeitdauer (Ticks), nach der ein Wert wieder verschwinden wird.
        /// </summary>
        private long _impulsses;

        /// <summary>
        /// Sum of the scaled values currently in the window; it is kept in step with the queue on
        /// every enqueue and dequeue.
        /// </summary>
        private double _impulsSum;

        /// <summary>
        /// Summe der Zeitabstände der enthaltenen Werte.
        /// </summary>
        private long _impulsSumDelta;

        /// <summary>
        /// Zeitpunkt des letzten Impulses.
        /// </summary>
        private long _lastCalculation;

        /// <summary>
        /// Zeitpunkt des letzten Neustarts.
        /// </summary>
        private long _lastRestart;

        /// <summary>
        /// Letzte Impulsänderung.
        /// </summary>
        private DoubleN _lastImpulse;

        /// <summary>
        /// Set once a reset has been done, so Reset staying at Yes does not reset again; the next
        /// Calculate clears it and puts Reset back to No.
        /// </summary>
        bool _resetInProgress = false;

        /// <summary>
        /// Nur Differenzimpulse berechnen. Wird zu konfigurationszeit gesetzt.
        /// </summary>
        private bool _FilterDeltaImpuls;

        public SummaryPortMfc(FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.Summary)
        {
            // Holds the accepted impulses in arrival order; Calculate removes them from the front
            // once their TicksOut has passed.
            _timedList = new TimedValueQueue(this);

            this.Current = new PortConnector(this, (byte) Connectors.Current, false, true,
                new PortConnectorValues(PortConnectorValueTypes.FromToValue, 3, 0, 2147483647));
            this.Current.CanChangeLimits = false;
            this.Summary = new PortConnector(this, (byte) Connectors.Summary, false, true,
                new PortConnectorValues(PortConnectorValueTypes.FromToValue, 3, 0, 2147483647));
            this.Summary.CanChangeLimits = false;
            this.Summary.Send2Flash = true;
            this.Faktor = new PortConnector(this, (byte) Connectors.Faktor, false, false,
                new PortConnectorValues(PortConnectorValueTypes.FromToValue, 3, 0, 2147483647));
            this.Faktor.CanChangeLimits = false;
            // Faktor and ImpulsValue start at 1, so raw impulse differences count unchanged.
            this.Faktor.Value = 1;
            this.Faktor.Send2Flash = true;
            this.ImpulsValue = new PortConnector(this, (byte) Connectors.ImpulsValue, true, false,
                new PortConnectorValues(PortConnectorValueTypes.FromToValue, 3, 0, 2147483647));
            this.ImpulsValue.CanChangeLimits = false;
            this.ImpulsValue.Value = 1;
            this.Impulse = new PortConnector(this, (byte) Connectors.Impulse, true, false,
                new PortConnectorValues(PortConnectorValueTypes.FromToValue, 3, 0, 2147483647));
            this.Impulse.AlternateValueTypes = new PortConnectorValueTypes[] {PortConnectorValueTypes.Number};
            this.DeltaTime = new PortConnector(this, (byte) Connectors.DeltaTime, false, false,
                new PortConnectorValues(PortConnectorValueTypes.FromToValue, 3, 1, 2147483647));
            this.DeltaTime.AlternateValueTypes = new PortConnectorValueTypes[] {PortConnectorValueTypes.Number};
            // A default of 60 seconds gives a one-minute window.
            this.DeltaTime.Value = 60;
            this.DeltaTime.Send2Flash = true;
            this.Reset = new PortConnector(this, (byte) Connectors.Reset, false, false, PortConnectorValueTypes.YesNo);
            this.Reset.CanChangeLimits = false;
            this.Reset.Value = this.Reset.Min;
            // The IgnoreSmaller connector is always created, but it is listed only for schema
            // version 36 or higher.
            addIgnoreSmallerConnector();
            this.ConnectorList.Add(this.Impulse);
            this.ConnectorList.Add(this.Faktor);
            this.ConnectorList.Add(this.ImpulsValue);
            this.ConnectorList.Add(this.DeltaTime);
            this.ConnectorList.Add(this.Current);
            this.ConnectorList.Add(this.Summary);
            this.ConnectorList.Add(this.Reset);
            if (FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.VersionNumber >= 36)
            {
                this.ConnectorList.Add(_ignoreSmaller);
            }
            this.ConfigChanged += this.OnConfigChanged;

            // The configuration type can be changed only for schema versions above 24.
            if (FunctionBlock.Schema.VersionNumber > 24)
            {
                CanChangeConfig = true;
            }
        }

        /// <summary>
        /// Creates the connector only if it does not exist yet, so repeated calls keep the existing
        /// one. Its default is Max, which means smaller readings are ignored.
        /// </summary>
        private void addIgnoreSmallerConnector()
        {
            if (_ignoreSmaller == null)
            {
                this._ignoreSmaller = new PortConnector(this, (byte)Connectors.IgnoreSmaller, false, false, PortConnectorValueTypes.YesNo);
                _ignoreSmaller.CanChangeLimits = false;
                this._ignoreSmaller.Value = this._ignoreSmaller.Max;
            }
        }

        private void OnConfigChanged(object sender)
        {
            // ConfigType values outside the two enum members leave the filter flag unchanged.
            switch ((SummaryPortTypes)this.ConfigType)
            {
                case SummaryPortTypes.ImpulseTotal:
                    this._FilterDeltaImpuls = false;
                    break;
                case SummaryPortTypes.ImpulseDelta:
                    this._FilterDeltaImpuls = true;
                    break;
            }
        }

        public override void SchemaStarted()
        {
            // Starting and stopping both clear the window, so no rate carries over between schema
            // runs.
            base.SchemaStarted();
            this.ReStart();
        }

        public override void SchemaStopping()
        {
            base.SchemaStopping();
            this.ReStart();
        }

        public override void Dispose()
        {
            this.DisposeConnector(ref this.Impulse);
            this.DisposeConnector(ref this.Faktor);
            this.DisposeConnector(ref this.DeltaTime);
            this.DisposeConnector(ref this.Summary);
            this.DisposeConnector(ref this.ImpulsValue);
            this.DisposeConnector(ref this.Reset);
            this.DisposeConnector(ref _ignoreSmaller);
            base.Dispose();
        }


        public override void ResetValues(bool complete)
        {
            // A complete reset also clears the Summary total; a partial one leaves it alone.
            if (complete)
            {
                base.ResetValues(complete);
                this.ResetInternal();
            }
            else
            {
                if (this.Trace)
                {
                    MsgMfc.SendMessage(this, SystemMessageId.ResetOutput, new string[]{});
                }
                if (FreigabeExt)
                {
                    // When the external enable is set, every dynamic-value connector except
                    // Summary is cleared, so the total survives a partial reset.
                    for (int i = 0; i < this.ConnectorList.Count; i++)
                    {
                        var entry = this.ConnectorList.Get(i);
                        if (entry.Connector.IsDynamicValue)
                        {
                            if (entry.Connector.ConID != (byte) Connectors.Summary)
                            {
                                entry.Connector.Value = (NullReasons) 0;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Beim neustart oder wenn der aktuelle wert zurück setzen soll.
        /// </summary>
        private void ResetInternal()
        {
            this.Summary.Value = (NullReasons) 0; //Neustart summary... reset values..
            this.ReStart();
        }

        /// <summary>
        /// Neustart des Portes
        /// </summary>
        private void ReStart()
        {
            // Clears the window and both sums and stamps the restart time; Summary and the last
            // impulse baseline are not touched here.
            this._timedList.Reset();
            this.Current.Value = (NullReasons) 0;
            this._impulsSum = 0;
            this._impulsSumDelta = 0;
            this._lastRestart = DateTime.Now.Ticks;
        }

        public override void OnFreigabeChanged()
        {
            this.PortMonitorEnter();
            try
            {
                // Only disabling restarts; enabling again starts from the already cleared window.
                if (!this.FreigabeEuI)
                {
                    this.ReStart();
                }
            }
            finally
            {
                this.PortMonitorExit();
            }
        }

        public override void ConnectorValueChanged(PortConnector connector)
        {
            PortMonitorEnter();
            try
            {
                base.ConnectorValueChanged(connector);
                if (connector == this.Impulse)
                {
                    this.ONImpulseChanged(connector);
                }
                else if (connector == this.DeltaTime)
                {
                    this.ONDeltaTimeChanged(connector);
                }
                else if (connector == this.Reset && !_resetInProgress && connector.Value == connector.Max)
                {
                    // Fires only while Reset reads Max (Yes) and no reset is pending; Calculate
                    // later sets Reset back to Min, and that change does not match this condition.
                    this.ResetInternal();
                    _resetInProgress = true;
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException(connector, ex);
            }
            finally
            {
                PortMonitorExit();
            }
        }

        private void ONImpulseChanged(object sender)
        {
            if (this.Impulse.Value.HasValue)
            {
                if (this.FreigabeEuI)
                {
                    // In delta mode every reading counts. In total mode the reading must be
                    // strictly above the last known one, so the first reading after start only
                    // sets the baseline.
                    if (_FilterDeltaImpuls || (_lastImpulse.HasValue && this.Impulse.Value.Value > _lastImpulse.Value))
                    {
                        if (this.Faktor.Value.HasValue &&
                            this.ImpulsValue.Value.HasValue)
                        {
                            double impulseDiff;
                            if (_FilterDeltaImpuls)
                            {
                                // Delta mode: the reading itself is the increment.
                                impulseDiff = this.Impulse.Value.Value;
                            }
                            else
                            {
                                impulseDiff = this.Impulse.Value.Value - _lastImpulse.Value;
                            }
                            // Example: last reading 100, new reading 105, ImpulsValue 1, Faktor 2
                            // gives 1 × 2 × 5 = 10.
                            var value = this.ImpulsValue.Value.Value*this.Faktor.Value.Value*impulseDiff;
                            _lastImpulse = this.Impulse.Value;
                            // The window length in ticks and a reference to the last calculation
                            // time are passed in, so the constructor can update that time.
                            var newValue = new TimedValue(value, this._impulsses, ref this._lastCalculation);
                            this._timedList.Enqueue(newValue);
                            // The total, the window sum and the window delta ticks are all
                            // increased by the same entry before the rate is recomputed.
                            this.Summary.Value += value;
                            this._impulsSum += newValue.Value.Value;
                            this._impulsSumDelta += newValue.DeltaTicks;
                            this.Calculate();
                            return;
                        }
                    }
                }
                // Rejected readings, including readings while the port is disabled, still update
                // the time stamp and may update the baseline.
                this._lastCalculation = DateTime.Now.Ticks;
                if (this._ignoreSmaller.Value.HasValueGT0)
                {
                    // With IgnoreSmaller on, a lower or equal reading keeps the old baseline. For
                    // example, with baseline 100, a reading of 50 is ignored and a later 110 adds
                    // 10.
                    if (!this._lastImpulse.HasValue || !this.Summary.Value.HasValue)
                    {
                        this._lastImpulse = this.Impulse.Value;
                    }
                    else
                    {
                        if (Trace)
                        {
                            MsgMfc.SendTraceMessage(this,
                                "Ignore bigger/same impuls: " + this.Impulse.Value.ToString() + " (last: " +
                                this._lastImpulse.Value.ToString() + ").");
                        }
                    }
                }
                else
                {
                    // With IgnoreSmaller off, the lower reading becomes the new baseline: after
                    // 100 and then 50, a reading of 110 adds 60.
                    this._lastImpulse = this.Impulse.Value;
                }
            }
        }


        private void ONDeltaTimeChanged(object sender)
        {
            if (DeltaTime.Value.HasValue)
            {
                // Seconds to ticks at 10,000,000 per second: 60 seconds gives 600,000,000 ticks.
                this._impulsses = 10000000L*(long) (double) this.DeltaTime.Value; // Umrechnung Sekunden in Ticks
            }
            else
            {
                // Without a DeltaTime value the window length is 0, so the NoData phase after a
                // restart ends at once.
                this._impulsses = 0;
            }
        }

        public override bool GetPortValue()
        {
            try
            {
                // A disabled port returns false without touching Current; exceptions are reported
                // and also give false.
                if (!this.FreigabeEuI)
                {
                    return false;
                }
                this.Calculate();
                return true;
            }
            catch (Exception ex)
            {
                MsgMfc.SendMessage(this, SystemMessageId.PortComputeValueFailed, ex, true);
                return false;
            }
        }

        /// <summary>
        /// Schritt 1 - Rechnungsworkflow
        /// </summary>
        private void Calculate()
        {
            
            PortMonitorEnter();
            try
            {
                // Completes a pending reset on the next calculation by setting Reset back to No.
                if (this._resetInProgress)
                {
                    this._resetInProgress = false;
                    this.Reset.Value = this.Reset.Min;
                }
                var currentTime = DateTime.Now;
                // An empty queue leaves no rate to compute; Step 2 only chooses between NoData and
                // 0.
                if (this._timedList.Count < 1)
                {
                    this.CalculateStep2(currentTime);
                    return;
                }
                var top = this._timedList.Peek();
                if (top == null)
                {
                    this.CalculateStep2(currentTime);
                    return;
                }
                TimedValue lastOut = top;
                // Removes every expired entry from the front and takes its value and delta ticks
                // out of both sums, so the sums cover only the current window.
                while ((top != null) &&
                       (top.TicksOut <= currentTime.Ticks))
                {
                    //onqueeing
                    lastOut = this._timedList.Dequeue();
                    this._impulsSumDelta -= lastOut.DeltaTicks;
                    this._impulsSum -= lastOut.Value.Value;
                    top = this._timedList.Peek();
                }
                // Within one window length after the last restart the average is not complete yet.
                var lastCalcDelta = currentTime.Ticks - this._lastRestart;
                if (lastCalcDelta < this._impulsses)
                {
                    // Noch nicht fertig gemittelt werden.
                    this.Current.Value = NullReasons.NoData;
                    return;
                }
                // The rate is the window sum divided by the window length, scaled to one minute.
                // With a 60 s window, a sum of 30 gives 30 per minute; with a 30 s window, the
                // same sum gives 60.
                if (this._impulsSumDelta > 0)
                {
                    // Summe im Zeitfenster auf eine Minute umrechnen:
                    // 10000000*60 Ticks pro Minute.
                    this.Current.Value =
                        (this._impulsSum/ _impulsses * 600000000L).Round(this.Current.DecimalPlaces);
                    if (Trace)
                    {
                        MsgMfc.SendTraceMessage(this, "Tick :" + this.Summary.Value.ToString() + " -  " + this.Current.Value.ToString() + ".");
                    }
                }
                else
                {
                    // Entries remain, but their delta ticks add up to nothing, so the rate is 0.
                    this.Current.Value = 0;
                }
            }
            finally
            {
                this.PortMonitorExit();
            }
        }

        /// <summary>
        /// Step 2
        /// </summary>
        /// <param name="currentTime">Current time.</param>
        private void CalculateStep2(DateTime currentTime)
        {
            // Same rule as in Calculate: NoData within one window length after a restart,
            // otherwise 0.
            if (currentTime.Ticks - this._lastRestart < this._impulsses)
            {
                this.Current.Value = NullReasons.NoData;
            }
            else
            {
                this.Current.Value = 0;
            }
        }

        public override void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);
            // The three listed serialize versions get the IgnoreSmaller connector; every other
            // version has it removed.
            switch (version)
            {
                case SerializeVersion.V540Nightly:
                case SerializeVersion.V541:
                case SerializeVersion.V542:
                    //New properties
                    this.addIgnoreSmallerConnector();
                    // The lookup by ID 21 avoids adding the connector to the list twice.
                    if (this.ConnectorList.FindConnectorByConID(21) == null)
                    {
                        this.ConnectorList.Add(this._ignoreSmaller);
                    }
                    break;
                default:
                    this.RemoveNewFeatureConnector(ref this._ignoreSmaller);
                    break;
            }
        }

        private byte currentSerializeVersion = 1;

        public void Serialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            // Only the version byte and the base state are written; the window, the sums and the
            // baseline are not stored.
            stream.WriteByte(this.currentSerializeVersion);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            // Only version 1 is accepted; any other byte throws.
            var version = (byte) stream.ReadByte();
            if (version == 1)
            {
                base.DeSerialize(serializer, stream);
            }
            else
            {
                throw new NotSupportedException("The serialize version is not supported: " + version.ToString());
            }
        }
    }
}
