/*
 * Delays a value stream. Each Input value becomes a DelayValue due DelayTime seconds later and is
 * held in a DelayValueQueue ordered by due time. When due, it is released to Current, either by
 * the timed command on the schema's command queue or by a later input that finds it already due.
 * Input_ValueChanged and TimedCommandCallback both consume the queue and then call
 * ScheduleTimedCommand, so the single timedCommand always tracks the head entry. UpdateOutputs
 * publishes Min, Max, Avg, Count and Quality from the queue. Enable, configuration and schema
 * start/stop changes replay, reset or rearm the queue, and the input, timer, enable and config
 * handlers hold the port monitor while they work.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Runtime.Remoting.Messaging;
using System.IO;
using cy = Lorralor.Diagnostics.StackTracMfc;
using Lorralor.Assemble.Model;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public class DelayPortMfc : LogicPortBaseMfc, ISerializeMfc
    {
        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2,
            Input = 11,
            DelayTime = 12,
            Count = 13,
            Min = 14,
            Max = 15,
            Avg = 16,
            Quality = 17,
            MitNull = 18
        }
        /// <summary>
        /// Pending values in due order; Peek gives the next one due, and Input_ValueChanged trims
        /// both ends before each enqueue.
        /// </summary>
        DelayValueQueue valueQueue;
        public PortConnector Input;
        public PortConnector DelayTime;
        public PortConnector Count;
        public PortConnector Min;
        public PortConnector Max;
        public PortConnector Avg;
        public PortConnector Quality;
        public PortConnector MitNull;
        /// <summary>
        /// Seconds between the current input and the previous queued one; ComputeDampedAvg turns it
        /// into a damping fraction.
        /// </summary>
        double elapsedSeconds;
        /// <summary>
        /// One reusable command for the whole port life; ScheduleTimedCommand enqueues it for the
        /// head entry and StopSchemaQueue cancels it.
        /// </summary>
        TimedCommandItem timedCommand;
        /// <summary>
        /// Deadline by which the timed command should have run (head TicksOut plus
        /// timeoutOffsetTicks), or 0 when no check is pending; the callback and StopSchemaQueue
        /// clear it.
        /// </summary>
        long timeoutTicks;
        /// <summary>
        /// Passed by ref to the DelayValue constructor, which can therefore move it forward as
        /// inputs are queued.
        /// </summary>
        long lastInputTicks = DateTime.Now.Ticks;
        /// <summary>
        /// 100,000,000 ticks of 100 ns, i.e. 10 s of grace after a due time before a missed
        /// callback is reported.
        /// </summary>
        long timeoutOffsetTicks = 100000000L;

        public DelayPortMfc(FunctionBlockMfc fb, UInt16 iFBAddress): base(fb,iFBAddress, PortTypes.Delay)
		{
            // Any configuration change clears the queue and all outputs through OnConfigChanged.
            ConfigChanged += OnConfigChanged;
            valueQueue = new DelayValueQueue(this);
			Current = new PortConnector(this, (byte)Connectors.Current, false, true,
				PortConnectorValueTypes.Number);
			Current.CanChangeLimits = false;
            Current.IsImportantForLogic = true;

            Count = new PortConnector(this, (byte)Connectors.Count, false, true,
				new PortConnectorValues(
				PortConnectorValueTypes.Number, 0, 0, int.MaxValue));
			Count.CanChangeLimits = false;
			Count.Value = (DoubleN)0;
            Min = new PortConnector(this, (byte)Connectors.Min, false, true,
                PortConnectorValueTypes.Number);
            Min.CanChangeLimits = false;
            Max = new PortConnector(this, (byte)Connectors.Max, false, true,
                PortConnectorValueTypes.Number);
            Max.CanChangeLimits = false;
            Avg = new PortConnector(this, (byte)Connectors.Avg, false, true,
                PortConnectorValueTypes.Number);
            Avg.CanChangeLimits = false;
            Input = new PortConnector(this, (byte)Connectors.Input, true, false,
                PortConnectorValueTypes.Number);
            Input.AlternateValueTypes = new PortConnectorValueTypes[]
            {
                PortConnectorValueTypes.Number, PortConnectorValueTypes.Boolean
            };
            // Keeps Current's value type in step whenever Input switches between Number and
            // Boolean.
            Input.ValueTypeChanged += Input_ValueTypeChanged;
            DelayTime = new PortConnector(this, (byte)Connectors.DelayTime, false, false,
                new PortConnectorValues(PortConnectorValueTypes.Number, 1, 1, int.MaxValue));
            DelayTime.Send2Flash = true;
            DelayTime.AlternateValueTypes = new PortConnectorValueTypes[]
            {
                PortConnectorValueTypes.Number
            };
            // Quality and MitNull exist only for schema versions above 10, so the value code
            // checks them for null before use.
            if (FunctionBlock.Schema.VersionNumber > 10)
            {
                CreateQualityConnector();
                CreateMitNullConnector();
            }
            ConnectorList.Add(Current);
            ConnectorList.Add(Input);
            ConnectorList.Add(DelayTime);
            ConnectorList.Add(Min);
            ConnectorList.Add(Max);
            ConnectorList.Add(Avg);
            ConnectorList.Add(Count);
            if (FunctionBlock.Schema.VersionNumber > 10)
            {
                ConnectorList.Add(Quality);
                ConnectorList.Add(MitNull);
            }
            // Created once and reused; EnqueueTicks supplies the due ticks at each scheduling.
            timedCommand = new TimedCommandItem(DateTime.Now, TimedCommandCallback, null);
            timedCommand.Name = cy.yq(-1704933245);
		}

        public override void SchemaStarted()
        {
            base.SchemaStarted();
            // Replays the Input value present at start, since Input_ValueChanged ignores values
            // while the schema is not running.
            Input_ValueChanged(Input);
        }
        public override void SchemaStopping()
        {
            base.SchemaStopping();
            // The pending callback is cancelled before the queue is cleared, so no command stays
            // queued for entries that no longer exist.
            StopSchemaQueue();
            ResetOutputs();
        }
        private void CreateQualityConnector()
        {
            Quality = new PortConnector(this, (byte)Connectors.Quality, false, true,
                new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 100));
            Quality.CanChangeLimits = false;
            Quality.Value = (DoubleN)0;
        }
        private void CreateMitNullConnector()
        {
            MitNull = new PortConnector(this, (byte)Connectors.MitNull, false, false,
                PortConnectorValueTypes.Boolean);
            MitNull.Value = (DoubleN)0;
        }

        public override void Dispose()
        {
            Input.ValueTypeChanged -= Input_ValueTypeChanged;
            ConfigChanged -= OnConfigChanged;
            DisposeConnector(ref Input);
            DisposeConnector(ref DelayTime);
            DisposeConnector(ref Count);
            DisposeConnector(ref Min);
            DisposeConnector(ref Max);
            DisposeConnector(ref Avg);
            DisposeConnector(ref Quality);
            DisposeConnector(ref MitNull);
            base.Dispose();
            valueQueue.Dispose();
        }

        private void StopSchemaQueue()
        {
            FunctionBlock.Schema.CommandQueue.Cancel(timedCommand);
            timeoutTicks = 0;
            if (Trace)
            {
                MsgMfc.SendTraceMessage(this, cy.yq(-1704945083));
            }
        }

        public override void ResetValues(bool complete)
        {
            base.ResetValues(complete);
            ResetOutputs();
        }
        /// <summary>
        /// Clears the queue, sets Count and Quality to 0 and the value outputs to a Normal null
        /// reason; with Current null, the next input passes straight through in Input_ValueChanged.
        /// </summary>
        private void ResetOutputs()
        {
            valueQueue.Reset();
            Count.Value = (DoubleN)0;
            if (Quality != null)
            {
                Quality.Value = (DoubleN)0;
            }
            Min.Value = (DoubleN)NullReasons.Normal;
            Max.Value = (DoubleN)NullReasons.Normal;
            Avg.Value = (DoubleN)NullReasons.Normal;
            Current.Value = (DoubleN)NullReasons.Normal;
        }
        public override void OnFreigabeChanged()
        {
            PortMonitorEnter();
            try
            {
                // On enable, entries queued earlier get a timed command again and Count and
                // Quality are republished; on disable, the queue and outputs are dropped.
                if (FreigabeEuI)
                {
                    ScheduleTimedCommand();
                    Count.Value = (DoubleN)valueQueue.Count;
                    if (Quality != null)
                    {
                        Quality.Value = valueQueue.Quality;
                    }
                }
                else
                {
                    ResetOutputs();
                }
            }
            finally
            {
                PortMonitorExit();
            }
        }

        public override void SinkConnectionListChanged(PortConnector connector)
        {
            base.SinkConnectionListChanged(connector);
            // Only on the first connection to Input and not while loading: outputs with no
            // connections of their own take Input's value type and limits.
            if (!FunctionBlock.Schema.IsLoading && connector == Input && Input.SinkConnectionsCount == 1)
            {
                if (Min.SourceConnectionsCount == 0) Min.SetValueTypeAndLimitsLike(Input);
                if (Max.SourceConnectionsCount == 0) Max.SetValueTypeAndLimitsLike(Input);
                if (Avg.SourceConnectionsCount == 0) Avg.SetValueTypeAndLimitsLike(Input);
                if (Current.SourceConnectionsCount == 0) Current.SetValueTypeAndLimitsLike(Input);
            }
        }
        private void ScheduleTimedCommand()
        {
            // An already queued command is kept unless the queue emptied or the command is due
            // later than the head; e.g. a command at tick 100 with a head due at 80 is cancelled
            // and re-enqueued for 80.
            if (timedCommand.InQueue)
            {
                if (valueQueue.Count == 0 || timedCommand.StartTicks > valueQueue.Peek().TicksOut)
                {
                    StopSchemaQueue();
                }
                else
                {
                    return;
                }
            }
            if (valueQueue.Count > 0)
            {
                timedCommand.Trace = Trace;
                // The deadline is set 10 s past the due time; Input_ValueChanged reports a timeout
                // if the callback has not cleared it by then.
                timeoutTicks = valueQueue.Peek().TicksOut + timeoutOffsetTicks;
                FunctionBlock.Schema.CommandQueue.EnqueueTicks(timedCommand, valueQueue.Peek().TicksOut);
            }
        }
        private void OnConfigChanged(object sender)
        {
            PortMonitorEnter();
            try
            {
                ResetOutputs();
            }
            finally
            {
                PortMonitorExit();
            }
        }
        public override void ConnectorValueChanged(PortConnector connector)
        {
            try
            {
                base.ConnectorValueChanged(connector);
                // Input is processed only while FreigabeEuI is set, but DelayTime changes always
                // update the queue's delay.
                if (FreigabeEuI && connector == Input)
                {
                    Input_ValueChanged(connector);
                }
                else if (connector == DelayTime)
                {
                    DelayTime_ValueChanged(connector);
                }
            }
            catch (Exception ex)
            {
                // Errors are reported against the connector and not rethrown.
                MsgMfc.SendCVCException(connector, ex);
            }
        }
        private void Input_ValueTypeChanged(object sender)
        {
            Current.SetValueTypeAndLimitsLike(Input, false);
        }
        private void Input_ValueChanged(object sender)
        {
            PortMonitorEnter();
            try
            {
                // Null inputs are queued only when MitNull is true. A missing MitNull, as in
                // schema version 10 or lower, counts as false.
                if (FunctionBlock.Schema.IsRunning && (Input.Value.HasValue || (MitNull != null && MitNull.Value.HasValueGT0)))
                {
                    // Measured before the DelayValue constructor can advance lastInputTicks, so it
                    // is the gap since the previous queued input.
                    elapsedSeconds = TimeSpan.FromTicks(DateTime.Now.Ticks - lastInputTicks).TotalSeconds;
                    DelayValue dv = new DelayValue(Input.Value, valueQueue.DelayTicks, ref lastInputTicks, Input.LastModifiedTicks);
                    // If the timed command is more than 10 s overdue and has not run, a
                    // TimeoutException is reported once and the deadline cleared.
                    if (timeoutTicks > 0 && DateTime.Now.Ticks > timeoutTicks)
                    {
                        MsgMfc.SendExceptionMessage(this, cy.yq(-1704933133),
                            new TimeoutException(cy.yq(-1704933152) + new DateTime(timeoutTicks).ToString()));
                        timeoutTicks = 0;
                    }
                    // Tail entries due no earlier than the new value are dropped, so due times
                    // stay strictly increasing; e.g. after DelayTime is shortened, an entry due at
                    // 50 s is discarded when the new one is due at 40 s.
                    while (valueQueue.Count > 0 && dv.TicksOut <= valueQueue.GetTailTicksOut())
                    {
                        long ticks = valueQueue.RemoveTail();
                        if (Trace)
                        {
                            LogMfc.Debug(cy.yq(-1704933184)
                                + new DateTime(ticks).ToString() + cy.yq(-1704933093)
                                + new DateTime(dv.TicksOut).ToString());
                        }
                    }
                    // Head entries already due when the new value arrived (TicksOut at or before
                    // its TicksIn) are discarded without being written to Current.
                    while (valueQueue.Count > 0 && dv.TicksIn >= valueQueue.GetPeekTicksOut())
                    {
                        DelayValue d = valueQueue.Dequeue();
                        if (Trace)
                        {
                            LogMfc.Debug(cy.yq(-1704816147)
                                + new DateTime(d.TicksOut).ToString() + cy.yq(-1704816067)
                                + new DateTime(dv.TicksIn).ToString());
                        }
                    }
                    // Normal case: Current already holds a value and the new one is not yet due,
                    // so it only joins the queue and Min/Max come from the head.
                    if (Current.Value.HasValue && DateTime.Now.Ticks < dv.TicksOut)
                    {
                        valueQueue.Enqueue(dv);
                        ScheduleTimedCommand();
                        UpdateOutputs(valueQueue.Peek(), true);
                    }
                    else
                    {
                        // Otherwise (Current null, e.g. after a reset, or the value already due),
                        // it is still queued but is also written at once to Current, Min, Max and
                        // Avg.
                        valueQueue.Enqueue(dv);
                        ScheduleTimedCommand();
                        Current.Value = dv.Value;
                        Count.Value = (DoubleN)valueQueue.Count;
                        if (Quality != null)
                        {
                            Quality.Value = valueQueue.Quality;
                        }
                        Min.Value = dv.Value;
                        Max.Value = dv.Value;
                        Avg.Value = dv.Value;
                        if (Trace)
                        {
                            MsgMfc.SendTraceMessage(this, cy.yq(-1704806836) + Current.Value.ToString()
                                + cy.yq(-1704933001) + Min.Value.ToString()
                                + cy.yq(-1704932999) + Max.Value.ToString()
                                + cy.yq(-1704933013) + Avg.Value.ToString()
                                + cy.yq(-1704933027) + Count.Value.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendMessage(this, SystemMessageId.PortComputeValueFailed, ex, true);
            }
            finally
            {
                PortMonitorExit();
            }
        }
        private void DelayTime_ValueChanged(object sender)
        {
            if (DelayTime.Value.HasValue)
            {
                // DelayTime is in seconds at 10,000,000 ticks each, and the cast truncates: e.g.
                // 2.7 gives 2 s = 20,000,000 ticks. A null delay becomes 1 tick.
                valueQueue.DelayTicks = 10000000L * (long)(double)DelayTime.Value;
            }
            else
            {
                valueQueue.DelayTicks = 1;
            }
        }
        public override bool GetPortValue()
        {
            // Returns false without touching Avg while disabled.
            if (!FreigabeEuI)
            {
                return false;
            }
            DoubleN v = (DoubleN)NullReasons.Normal;
            // ConfigType 0 averages the queue and 1 uses the damped average; any other type leaves
            // a Normal null reason, which is then written to Avg.
            if (ConfigType == 0)
            {
                v = valueQueue.ComputeAvg(Current.DecimalPlaces);
            }
            else if (ConfigType == 1)
            {
                v = ComputeDampedAvg(Current.DecimalPlaces);
            }
            // A NaN result is skipped so Avg keeps its last value, while null reasons are still
            // written.
            if (!v.HasValue || !double.IsNaN(v.Value))
            {
                Avg.Value = v;
            }
            return true;
        }
        private DoubleN ComputeDampedAvg(byte decimalPlaces)
        {
            if (DelayTime.Value.HasValue)
            {
                double time;
                // The fraction is the elapsed time over DelayTime, capped at 1: e.g. 2 s with
                // DelayTime 10 gives 0.2, and 15 s gives 1. An elapsed time of 0 also counts as 1.
                if (elapsedSeconds > 0)
                {
                    time = elapsedSeconds / DelayTime.Value.Value;
                }
                else
                {
                    time = 1;
                }
                if (time > 1)
                {
                    time = 1;
                }
                return valueQueue.ComputeAvgDamp(decimalPlaces, time, Avg.Value);
            }
            else
            {
                return valueQueue.ComputeAvg(decimalPlaces);
            }
        }

        private ResultInfo TimedCommandCallback(object sender)
        {
            PortMonitorEnter();
            try
            {
                // Clearing the deadline marks the command as run, so the next input reports no
                // timeout.
                timeoutTicks = 0;
                ResultInfo result = ResultInfo.OK;
                if (!FreigabeEuI)
                {
                    return result;
                }
                if (valueQueue.Count < 1)
                {
                    return result;
                }
                DelayValue dll;
                DateTime ldt = DateTime.Now;
                dll = valueQueue.Peek();
                DelayValue last = null;
                // Dequeues every entry due by now, and last keeps the newest of them; if the queue
                // empties, dll still refers to that last entry, so UpdateOutputs shows its
                // Min/Max.
                while (dll.TicksOut <= ldt.Ticks)
                {
                    last = valueQueue.Dequeue();
                    if (valueQueue.Count <= 0)
                    {
                        break;
                    }
                    dll = valueQueue.Peek();
                }
                if (last != null)
                {
                    Current.Value = last.Value;
                    // With computeAvgPart false and ConfigType 1, the damped Avg is not recomputed
                    // here, only on input and in GetPortValue.
                    UpdateOutputs(dll, false);
                }
                // Rearms the command for the next head entry, if one remains.
                ScheduleTimedCommand();
                return result;
            }
            catch (Exception ex)
            {
                MsgMfc.SendMessage(this, SystemMessageId.PortComputeValueFailed, ex, true);
                // A failure is both reported and returned as the command result.
                return new ResultInfo(ex);
            }
            finally
            {
                PortMonitorExit();
            }
        }
        /// <summary>
        /// Publishes the Min and Max carried by the given entry, the average per ConfigType, and
        /// Count and Quality from the queue; a null entry changes nothing.
        /// </summary>
        private void UpdateOutputs(DelayValue dv, bool computeAvgPart)
        {
            if (dv == null) return;
            Min.Value = dv.Min;
            Max.Value = dv.Max;
            DoubleN dcValue = (DoubleN)NullReasons.Normal;
            if (ConfigType == 0)
            {
                dcValue = valueQueue.ComputeAvg(Input.DecimalPlaces);
                if (!dcValue.HasValue || !double.IsNaN(dcValue.Value))
                {
                    Avg.Value = dcValue;
                }
            }
            else if (ConfigType == 1)
            {
                if (computeAvgPart)
                {
                    dcValue = ComputeDampedAvg(Input.DecimalPlaces);
                    if (!dcValue.HasValue || !double.IsNaN(dcValue.Value))
                    {
                        Avg.Value = dcValue;
                    }
                }
            }
            Count.Value = (DoubleN)valueQueue.Count;
            if (Quality != null)
            {
                Quality.Value = valueQueue.Quality;
            }
            if (Trace)
            {
                MsgMfc.SendTraceMessage(this, cy.yq(-1704806836) + Current.Value.ToString()
                    + cy.yq(-1704933001) + Min.Value.ToString()
                    + cy.yq(-1704932999) + Max.Value.ToString()
                    + cy.yq(-1704933013) + Avg.Value.ToString()
                    + cy.yq(-1704933027) + Count.Value.ToString());
            }
        }
        #region ISerializeMfc Members

        /// <summary>
        /// Serialize versions V320 and older have no Quality or MitNull, so both are removed; later
        /// versions create any that are missing and append them to ConnectorList.
        /// </summary>
        public override void SetSerializeCompatiblity(SerializeVersion version)
        {
            base.SetSerializeCompatiblity(version);
            if (version <= SerializeVersion.V320)
            {
                RemoveNewFeatureConnector(ref Quality);
                RemoveNewFeatureConnector(ref MitNull);
            }
            else
            {
                if (version == SerializeVersion.V400)
                {
                    if (Quality == null)
                    {
                        CreateQualityConnector();
                        ConnectorList.Add(Quality);
                    }
                    if (MitNull == null)
                    {
                        CreateMitNullConnector();
                        ConnectorList.Add(MitNull);
                    }
                }
                else
                {
                    if (Quality == null)
                    {
                        CreateQualityConnector();
                        ConnectorList.Add(Quality);
                    }
                    if (MitNull == null)
                    {
                        CreateMitNullConnector();
                        ConnectorList.Add(MitNull);
                    }
                }
            }
        }
        byte serializeVersion = 1;
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // A leading format byte of 1 precedes the base data; DeSerialize accepts only that
            // value.
            stream.WriteByte(serializeVersion);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // ReadByte returns -1 at end of stream, which the cast turns into 255, and the switch
            // rejects it.
            byte version = (byte)stream.ReadByte();
            switch (version)
            {
                case 1:
                    base.DeSerialize(serializer, stream);
                    break;
                default:
                    throw new NotSupportedException(cy.yq(-1704933043) + version.ToString());
            }
        }

        #endregion
    }
}
