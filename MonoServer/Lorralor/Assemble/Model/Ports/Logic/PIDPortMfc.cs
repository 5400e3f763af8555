/*
 * Wraps a PID2 controller in a logic port. Tuning, range and setpoint values arrive on connectors.
 * The controller reads the process value, setpoint and last output through the getPV, getSP and
 * getOut callbacks, and writes its result to the Ventil connector through setOut. InitConnectors
 * builds the connectors and the controller once, at construction. InitFunction copies the current
 * connector values into the controller on schema start and when the port is enabled while the
 * schema runs. ConnectorValueChanged pushes later gain and range edits into the controller and, on
 * Current readings, switches it on or off around the tolerance band. Stopping the schema or
 * removing the enable disables the controller and writes DownPos to Ventil.
 */
using System;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Common;
namespace Lorralor.Assemble.Model.Ports.Logic
{
    public class PIDPortMfc : LogicPortBaseMfc, ISerializeMfc
    {
        public PortConnector ParaP;
        public PortConnector ParaI;
        public PortConnector ParaD;
        public PortConnector DownPos;
        public PortConnector SollTemp;
        public PortConnector Ventil;
        public PortConnector Toleranz;
        /// <summary>
        /// Handed to m_PID.ComputeHz at construction, in InitFunction and on each change; limited
        /// to 0.01–1000 with two decimals, default 0.5.
        /// </summary>
        public PortConnector Frequence;//计算周期
        public PortConnector ProcessValueMin;
        public PortConnector ProcessValueMax;
        public PortConnector OutputMin;
        public PortConnector OutputMax;
        public PortConnector StartAtDownPosition;
        string m_strCallFrom;
        PID2 m_PID;
        /// <summary>
        /// Last unrounded output from setOut; null until the controller first writes, so getOut
        /// falls back to DownPos until then.
        /// </summary>
        DoubleN m_lastVentil = null;
        /// <summary>
        /// Written ahead of the base data by Serialize; DeSerialize accepts only this value 1.
        /// </summary>
        byte serializeVersion = 1;
        public PIDPortMfc(FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.PID)
        {
            InitConnectors();
        }
        void InitConnectors()
        {
            // Boolean connector on a 0–100 scale: InitFunction treats exactly 100 as true, so the
            // default of 100 means start at the down position.
            StartAtDownPosition = new PortConnector(this, (byte)Connectors.StartAtDownPosition, false, false, new PortConnectorValues(PortConnectorValueTypes.Boolean, 0, 0, 100d));
            StartAtDownPosition.Value = 100d;
            StartAtDownPosition.Send2Flash = true;
            StartAtDownPosition.CanChangeLimits = false;


            ParaP = new PortConnector(this, (byte)Connectors.ParaP, false, false, new PortConnectorValues(PortConnectorValueTypes.Number | PortConnectorValueTypes.Boolean, 3, -999d, 999d));
            ParaP.Value = 1d;
            ParaP.Send2Flash = true;
            ParaP.CanChangeLimits = false;
            ParaP.IsImportantForLogic = true;

            ParaI = new PortConnector(this, (byte)Connectors.ParaI, false, false, new PortConnectorValues(PortConnectorValueTypes.Number | PortConnectorValueTypes.Boolean, 3, -999d, 999d));
            ParaI.Value = 0.05d;
            ParaI.Send2Flash = true;
            ParaI.CanChangeLimits = false;
            ParaI.IsImportantForLogic = true;

            ParaD = new PortConnector(this, (byte)Connectors.ParaD, false, false, new PortConnectorValues(PortConnectorValueTypes.Number | PortConnectorValueTypes.Boolean, 3, -999d, 999d));
            ParaD.Value = 0d;
            ParaD.Send2Flash = true;
            ParaD.CanChangeLimits = false;
            ParaD.IsImportantForLogic = true;

            Frequence = new PortConnector(this, (byte)Connectors.Frequence, false, false, new PortConnectorValues(PortConnectorValueTypes.Number | PortConnectorValueTypes.Boolean, 2, 0.01d, 1000d));  //周波数
            Frequence.Value = 0.5d;
            Frequence.Send2Flash = true;
            Frequence.CanChangeLimits = false;
            Frequence.IsImportantForLogic = true;

            DownPos = new PortConnector(this, (byte)Connectors.DownPos, false, false, new PortConnectorValues(PortConnectorValueTypes.Number | PortConnectorValueTypes.Boolean, 3, -100d, 100d));
            DownPos.Value = 0d;
            DownPos.Send2Flash = true;
            DownPos.CanChangeLimits = false;
            DownPos.IsImportantForLogic = true;

            // Measured process value read by getPV, and the trigger for the tolerance check in
            // ConnectorValueChanged; its -50–200 limits also become the ProcessValueMin/Max
            // defaults.
            Current = new PortConnector(this, (byte)Connectors.Current, true, false, new PortConnectorValues(PortConnectorValueTypes.Number | PortConnectorValueTypes.Boolean, 1, -50d, 200d));
            Current.AlternateValueTypes = new PortConnectorValueTypes[1] { PortConnectorValueTypes.Number };
            Current.CanChangeLimits = true;
            Current.SignalUnchangedValues = true;
            Current.AllowManySinkConnections = false;
            Current.SinkConnectionListRequired = true;
            Current.IsImportantForLogic = true;
            CanChangeConfig = false;

            SollTemp = new PortConnector(this, (byte)Connectors.SollTemp, true, false, new PortConnectorValues(PortConnectorValueTypes.Number | PortConnectorValueTypes.Boolean, 1, -50d, 200d));
            SollTemp.CanChangeLimits = true;
            SollTemp.IsImportantForLogic = true;

            // Half-width of the band around SollTemp in which the controller is switched off; the
            // default 0 turns the band check off, because HasValueGT0 fails.
            Toleranz = new PortConnector(this, (byte)Connectors.Toleranz, false, false, new PortConnectorValues(PortConnectorValueTypes.Number | PortConnectorValueTypes.Boolean, 1, 0, Int32.MaxValue));
            Toleranz.CanChangeLimits = true;
            Toleranz.Value = 0d;
            Toleranz.Send2Flash = true;

            // Output written by setOut and by SetVentilDownPos; setOut rounds to its 5 decimal
            // places, and its -100–100 limits seed OutputMin and OutputMax.
            Ventil = new PortConnector(this, (byte)Connectors.Ventil, false, true, new PortConnectorValues(PortConnectorValueTypes.Number | PortConnectorValueTypes.Boolean, 5, -100d, 100d));
            Ventil.CanChangeLimits = false;
            Ventil.SendImmediately = true;

            ProcessValueMin = new PortConnector(this, (byte)Connectors.ProcessValueMin, false, false, new PortConnectorValues(PortConnectorValueTypes.Number | PortConnectorValueTypes.Boolean, 1, Int32.MinValue, Int32.MaxValue));
            // Copies Current's limits, so the process range defaults to -50 to 200.
            ProcessValueMin.Value = Current.Min;
            ProcessValueMin.Send2Flash = true;
            ProcessValueMin.CanChangeLimits = false;
            ProcessValueMin.IsImportantForLogic = true;

            ProcessValueMax = new PortConnector(this, (byte)Connectors.ProcessValueMax, false, false, new PortConnectorValues(PortConnectorValueTypes.Number | PortConnectorValueTypes.Boolean, 1, Int32.MinValue, Int32.MaxValue));
            ProcessValueMax.Value = Current.Max;
            ProcessValueMax.Send2Flash = true;
            ProcessValueMax.CanChangeLimits = false;
            ProcessValueMin.IsImportantForLogic = true;

            ProcessValueMin = new PortConnector(this, (byte)Connectors.ProcessValueMin, false, false, new PortConnectorValues(PortConnectorValueTypes.Number | PortConnectorValueTypes.Boolean, 1, Int32.MinValue, Int32.MaxValue));
            ProcessValueMin.Value = Current.Min;
            ProcessValueMin.Send2Flash = true;
            ProcessValueMin.CanChangeLimits = false;
            ProcessValueMin.IsImportantForLogic = true;


            OutputMin = new PortConnector(this, (byte)Connectors.OutputMin, false, false, new PortConnectorValues(PortConnectorValueTypes.Number | PortConnectorValueTypes.Boolean, 1, -100d, 100d));
            // Output range defaults to Ventil's limits, -100 to 100.
            OutputMin.Value = Ventil.Min;
            OutputMin.Send2Flash = true;
            OutputMin.CanChangeLimits = false;
            OutputMin.IsImportantForLogic = true;

            OutputMax = new PortConnector(this, (byte)Connectors.OutputMax, false, false, new PortConnectorValues(PortConnectorValueTypes.Number | PortConnectorValueTypes.Boolean, 1, -100d, 100d));
            OutputMax.Value = Ventil.Max;
            OutputMax.Send2Flash = true;
            OutputMax.CanChangeLimits = false;
            OutputMax.IsImportantForLogic = true;


            // Removing Current and adding it again at the end places it last in ConnectorList,
            // after Ventil.
            ConnectorList.Remove(Current);

            ConnectorList.Add(Frequence);
            ConnectorList.Add(ParaP);
            ConnectorList.Add(ParaI);
            ConnectorList.Add(ParaD);
            ConnectorList.Add(ProcessValueMin);
            ConnectorList.Add(ProcessValueMax);
            ConnectorList.Add(OutputMin);
            ConnectorList.Add(OutputMax);
            ConnectorList.Add(DownPos);
            ConnectorList.Add(StartAtDownPosition);
            ConnectorList.Add(SollTemp);
            ConnectorList.Add(Toleranz);
            ConnectorList.Add(Ventil);
            ConnectorList.Add(Current);

            // For FBAddress 5 this gives "PIDPort.5".
            m_strCallFrom = "PIDPort." + FBAddress.ToString();
            // Note the order: each max is passed before its min. The four callbacks are the
            // controller's only link to this port's connectors; .Value.Value is safe here because
            // every one of these connectors was given a value above.
            m_PID = new PID2(ParaP.Value.Value
                , ParaI.Value.Value
                , ParaD.Value.Value
                , ProcessValueMax.Value.Value
                , ProcessValueMin.Value.Value
                , OutputMax.Value.Value
                , OutputMin.Value.Value, getPV, getSP, getOut, setOut);
            m_PID.ComputeHz = Frequence.Value.Value;
        }
        /// <summary>
        /// Keeps full precision in m_lastVentil for getOut, so rounding does not feed back into the
        /// controller: 12.3456789 is stored as-is and 12.34568 is published.
        /// </summary>
        void setOut(double d)
        {
            m_lastVentil = d;

            Ventil.Value = Math.Round(d, Ventil.DecimalPlaces);
        }
        /// <summary>
        /// Returns NaN instead of throwing while Current has no value.
        /// </summary>
        double getPV()
        {
            if (Current.Value.HasValue)
                return Current.Value.Value;
            else
                return double.NaN;
        }
        /// <summary>
        /// Same NaN fallback as getPV, for an empty SollTemp.
        /// </summary>
        double getSP()
        {
            if (SollTemp.Value.HasValue)
                return SollTemp.Value.Value;
            else
                return double.NaN;
        }
        /// <summary>
        /// Priority is last controller output, then DownPos, then NaN. So the first output after
        /// construction starts from DownPos (default 0).
        /// </summary>
        double getOut()
        {
            if (m_lastVentil.HasValue)
                return m_lastVentil.Value;

            if (DownPos.Value.HasValue)
                return DownPos.Value.Value;

            return double.NaN;
        }
        /// <summary>
        /// Base runs first, then InitFunction, which enables the controller only if FreigabeEuI is
        /// set.
        /// </summary>
        public override void SchemaStarted()
        {
            base.SchemaStarted();
            InitFunction();
        }
        public override void SchemaStopping()
        {
            base.SchemaStopping();
            StopFunction();
        }
        /// <summary>
        /// Reloads all settings from the connectors. An empty connector falls back to the
        /// constructor defaults, or to Ventil's and Current's limits for the ranges. Settings are
        /// applied before Enable so the controller starts with current values.
        /// </summary>
        void InitFunction()
        {
            if (ParaP.Value.HasValue == true)
                m_PID.PGain = ParaP.Value.Value;
            else
                m_PID.PGain = 1d;

            if (ParaI.Value.HasValue == true)
                m_PID.IGain = ParaI.Value.Value;
            else
                m_PID.IGain = 0.05;

            if (ParaD.Value.HasValue == true)
                m_PID.DGain = ParaD.Value.Value;
            else
                m_PID.DGain = 0d;

            if (Frequence.Value.HasValue == true)
                m_PID.ComputeHz = Frequence.Value.Value;
            else
                m_PID.ComputeHz = 0.5d;

            if (OutputMin.Value.HasValue == true)
                m_PID.OutMin = OutputMin.Value.Value;
            else
                m_PID.OutMin = Ventil.Min;

            if (OutputMax.Value.HasValue == true)
                m_PID.OutMax = OutputMax.Value.Value;
            else
                m_PID.OutMax = Ventil.Max;

            if (ProcessValueMin.Value.HasValue == true)
                m_PID.PVMin = ProcessValueMin.Value.Value;
            else
                m_PID.PVMin = Current.Min;

            if (ProcessValueMax.Value.HasValue == true)
                m_PID.PVMax = ProcessValueMax.Value.Value;
            else
                m_PID.PVMax = Current.Max;

            m_PID.Trace = Trace;


            // When this connector is empty, the controller keeps its previous StartAtDownPosition;
            // any value other than 100 means false.
            if (StartAtDownPosition.Value.HasValue)
                m_PID.StartAtDownPosition = (StartAtDownPosition.Value.Value == 100d);

            if (FreigabeEuI)
                m_PID.Enable();
        }
        /// <summary>
        /// Disables first, then writes DownPos to Ventil. m_lastVentil is not cleared, so after a
        /// restart getOut returns the last controller output rather than DownPos.
        /// </summary>
        void StopFunction()
        {
            m_PID.Disable();
            SetVentilDownPos();
        }
        void SetVentilDownPos()
        {
            // With DownPos empty nothing is written and Ventil keeps its last value.
            if (DownPos.Value.HasValue)
            {
                Ventil.Value = DownPos.Value;
                if (Trace)
                    MsgMfc.SendTraceMessage(this, "setze Heizung auf " + DownPos.Value.ToString() + " %");
            }
        }

        /// <summary>
        /// Disposes the connectors, disables and drops the controller, and calls base disposal
        /// last.
        /// </summary>
        public override void Dispose()
        {
            DisposeConnector(ref ParaP);
            DisposeConnector(ref ParaI);
            DisposeConnector(ref ParaD);
            DisposeConnector(ref DownPos);
            DisposeConnector(ref SollTemp);
            DisposeConnector(ref Ventil);
            DisposeConnector(ref Frequence);
            DisposeConnector(ref ProcessValueMax);
            DisposeConnector(ref ProcessValueMin);
            DisposeConnector(ref OutputMax);
            DisposeConnector(ref OutputMin);
            m_PID.Disable();
            m_PID = null;

            base.Dispose();
        }
        /// <summary>
        /// Also clears the controller's own state along with the port values.
        /// </summary>
        public override void ResetValues(bool complete)
        {
            base.ResetValues(complete);
            m_PID.Reset();
        }
        public override void ConnectorValueChanged(PortConnector connector)
        {
            try
            {
                base.ConnectorValueChanged(connector);

                if (connector == Current)
                {
                    if (FreigabeEuI)
                    {
                        // Example: SollTemp 60, Toleranz 2. Current 61.5 lies within 58–62, so the
                        // controller is disabled. Current 63 lies outside, so it is re-enabled.
                        if (Toleranz.Value.HasValueGT0 && Current.Value.HasValue && SollTemp.Value.HasValue)    //大于0 才进行判断，没有则继续往下走
                        {
                            if (SollTemp.Value.Value + Toleranz.Value.Value >= Current.Value.Value &&
                               SollTemp.Value.Value - Toleranz.Value.Value <= Current.Value.Value)
                                m_PID.Disable();
                            else
                            {
                                // Enables only when not already running (PIDOK false) and the
                                // schema is running, so a reading while stopped does not start the
                                // controller.
                                if (m_PID.PIDOK == false && FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.IsRunning == true)
                                    m_PID.Enable();
                            }
                        }
                        else
                        {
                            if (m_PID.PIDOK == false && FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.IsRunning == true)
                                m_PID.Enable();
                        }
                    }
                }
                else if (connector == ParaP)
                {
                    // Gain, frequency and range edits go to the controller immediately; an empty
                    // value is ignored and the previous setting stays.
                    if (ParaP.Value.HasValue == true)
                        m_PID.PGain = ParaP.Value.Value;
                }
                else if (connector == ParaI)
                {
                    if (ParaI.Value.HasValue == true)
                        m_PID.IGain = ParaI.Value.Value;
                }
                else if (connector == ParaD)
                {
                    if (ParaD.Value.HasValue == true)
                        m_PID.DGain = ParaD.Value.Value;
                }
                else if (connector == Frequence)
                {
                    if (Frequence.Value.HasValue == true)
                        m_PID.ComputeHz = Frequence.Value.Value;
                }
                else if (connector == OutputMin)
                {
                    if (OutputMin.Value.HasValue == true)
                        m_PID.OutMin = OutputMin.Value.Value;
                }
                else if (connector == OutputMax)
                {
                    if (OutputMax.Value.HasValue == true)
                        m_PID.OutMax = OutputMax.Value.Value;
                }
                else if (connector == ProcessValueMin)
                {
                    if (ProcessValueMin.Value.HasValue == true)
                        m_PID.PVMin = ProcessValueMin.Value.Value;
                }
                else if (connector == ProcessValueMax)
                {
                    if (ProcessValueMax.Value.HasValue == true)
                        m_PID.PVMax = ProcessValueMax.Value.Value;
                }

            }
            catch (Exception ee)
            {
                // Any exception is reported through MsgMfc instead of reaching the caller.
                MsgMfc.SendCVCException(connector, ee);
            }
        }
        /// <summary>
        /// Runs inside PortMonitorEnter/Exit, and the finally block releases the monitor even on
        /// error. When enabled while the schema is stopped, only Trace is updated; SchemaStarted
        /// does the rest later. When disabled, StopFunction writes DownPos.
        /// </summary>
        public override void OnFreigabeChanged()
        {
            PortMonitorEnter();

            try
            {
                if (FreigabeEuI)
                {
                    m_PID.Trace = Trace;
                    if (FunctionBlock != null && FunctionBlock.Schema != null && FunctionBlock.Schema.IsRunning == true)
                        InitFunction();
                }
                else
                {
                    m_PID.Trace = Trace;
                    StopFunction();
                }
            }
            finally
            {
                PortMonitorExit();
            }
        }
        public void Serialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            stream.WriteByte(serializeVersion);
            base.Serialize(serializer, stream);
        }
        /// <summary>
        /// ReadByte returns -1 at end of stream, which the cast turns into 255, so a truncated
        /// stream also ends in NotSupportedException.
        /// </summary>
        public void DeSerialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            byte ver = (byte)stream.ReadByte();
            if (ver == 1)
                base.DeSerialize(serializer, stream);
            else
                throw new System.NotSupportedException("PIDPort serialization version " + ver.ToString());
        }
        /// <summary>
        /// These numbers are the connector IDs passed to each PortConnector.
        /// </summary>
        public enum Connectors : byte
        {
            Current = 1,

            Freigabe = 2,
            ParaP = 11,
            ParaI = 12,
            ParaD = 13,
            SollTemp = 14,
            Ventil = 15,
            DownPos = 17,
            Toleranz = 18
            , Frequence = 22
            , ProcessValueMin = 23
            , ProcessValueMax = 24
            , OutputMin = 25
            , OutputMax = 26
            , StartAtDownPosition = 27

        }

    }


}
