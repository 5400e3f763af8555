/*
 * Drives an LED signal port: an input step index selects one LEDStep from a named step list
 * fetched from LEDSignalManager, and that step's settings and transition colours are written to
 * the output connectors. ConnectorValueChanged routes input changes. SignalId goes through
 * ComputeResult, which queues the request while a minimum display time runs; otherwise
 * ActivateStepId switches at once or, for steps that need sync, flips SYNCOut and arms a
 * clock-aligned timer. ActivateNextStep installs the pending step and arms the one shared
 * _actionTimer. Its ActionCallback alternates between two transitions or refreshes ActiveSec each
 * second, and it drains the waiting queue. Several entry points bracket their work with
 * PortMonitorEnter/Exit.
 */
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Serializer;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    /// <summary>
    /// Port that turns a step index into colour, polarity, relative-level and timing outputs,
    /// keeping the active step, the pending step and a timer state machine between calls.
    /// </summary>
    public class BlinkPortMfc : LogicPortBaseMfc, ISerializeMfc
    {
        /// <summary>
        /// Byte numbers passed to each PortConnector constructor to identify the connector.
        /// </summary>
        public enum Connectors : byte
        {
            Current = 1,
            SignalId = 11, // Input, index of the selected LED step
            RGBOverride = 12,
            ToggleColors = 13,
            StepRepeat = 14,
            Out16 = 15,
            OutR = 16,
            OutG = 17,
            OutB = 18,
            ActiveSec = 19,
            LEDPeriod = 20,
            RelR = 21,
            RelG = 22,
            RelB = 23,
            PolR = 24,
            PolG = 25,
            PolB = 26,
            LEDStepsName = 27,
            SYNCOut = 28,
            SYNCInp = 29,
            ParkWarn = 30,
            CHARXOut = 31
        }

        /// <summary>
        /// Selects what ActionCallback does when _actionTimer fires; None makes the callback do
        /// nothing, and the switch handles ToggleTransition, Flash and StartSync.
        /// </summary>
        private enum TimerActions : byte
        {
            None = 0,
            StartSync,
            ToggleTransition,
            ToggleFrom2To1,
            Flash,
        }

        public PortConnector LEDStepsName;
        public PortConnector RGBOverride;
        public PortConnector ToggleColors;
        public PortConnector ActiveSec;
        public PortConnector StepRepeat;
        public PortConnector Out16;
        public PortConnector LEDPeriod;
        public PortConnector OutR;
        public PortConnector RelR;
        public PortConnector PolR;
        public PortConnector OutG;
        public PortConnector RelG;
        public PortConnector PolG;
        public PortConnector OutB;
        public PortConnector RelB;
        public PortConnector PolB;
        public PortConnector SignalId;
        public PortConnector SYNCOut;
        public PortConnector SYNCInp;
        public PortConnector ParkWarn;
        public PortConnector CHARXOut;

        public Color CurrentColor => _currentColor;

        /// <summary>
        /// Stays -1 until the first step is activated.
        /// </summary>
        private int _currentStepId = -1;
        /// <summary>
        /// Step chosen by ActivateStepId but not yet shown; ActivateNextStep copies it into the
        /// current fields and clears _nextStep.
        /// </summary>
        private int _nextStepId = -1;
        private Color _currentColor;
        /// <summary>
        /// Replaced when LEDStepsName changes to a known name or when LEDSignalManager reports a
        /// change to the current name.
        /// </summary>
        private LEDStep[] _ledSteps;
        private string _currentStepsName;
        private LEDStep _currentStep;
        /// <summary>
        /// UTC ticks at the moment the current step was activated; SetActiveSec measures from here.
        /// </summary>
        private long _currentStartTicks;
        /// <summary>
        /// Index into the current step's Transitions; in toggle mode it alternates between 0 and 1.
        /// </summary>
        private int _currentTransId;
        private LEDStep _nextStep;
        /// <summary>
        /// UTC ticks until which new step requests are queued instead of shown; 0 means no minimum
        /// display time.
        /// </summary>
        private long _currentStepUntilTicks;
        /// <summary>
        /// FIFO of step ids requested during a minimum display time; only
        /// WaitingStepHasBeenActivated removes entries, from the timer callback.
        /// </summary>
        private Queue<int> _waitingSteps = new Queue<int>();
        /// <summary>
        /// One timer serves sync start, toggling and flash refresh, so starting it again replaces
        /// whatever action was pending.
        /// </summary>
        private TimerMfc _actionTimer;
        private TimerActions _timerAction;

        /// <summary>
        /// The four CX_ constants each set one hex digit of the CHARX code, so adding them combines
        /// park warning and colour bits without carries.
        /// </summary>
        private const ushort CX_PARKWARN = 20480; // 0101 0000 0000 0000 5 4
        private const ushort CX_NORMAL   = 0x00;
        private const ushort CX_BLUE     = 0x500;
        private const ushort CX_GREEN    = 0x50;
        private const ushort CX_RED      = 0x05;

        /// <summary>
        /// Written as the first byte by Serialize; DeSerialize only accepts the value 1.
        /// </summary>
        private byte _versionNumber = 1;

        /// <summary>
        /// Builds every connector, registers them in ConnectorList, loads the default step list,
        /// limits SignalId to that list, subscribes to step-list changes and creates the action
        /// timer.
        /// </summary>
        public BlinkPortMfc(FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.Blink)
        {
            // Starts as "SISSY" to match _currentStepsName below, so a later change to any other
            // name triggers a step-list switch.
            LEDStepsName = new PortConnector(this, (byte)Connectors.LEDStepsName, false, false, new PortConnectorValues(PortConnectorValueTypes.String, 0, 0, 2000)) { CanChangeLimits = false, Send2Flash = true, Value = new DoubleN("SISSY") };
            // Step index input; its limits are narrowed below to 0..list length - 1 once the list
            // is known.
            SignalId = new PortConnector(this, (byte)Connectors.SignalId, true, false, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 0) { Value = 0 }) { CanChangeLimits = false };
            ParkWarn = new PortConnector(this, (byte)Connectors.ParkWarn, true, false, PortConnectorValueTypes.Boolean) { CanChangeLimits = false };
            // Upper limit 0x00FFFFFF holds the 24-bit RGB value produced by ConvertExt.Color2UInt.
            Current = new PortConnector(this, (byte)Connectors.Current, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 0x00FFFFFF)) { CanChangeLimits = false };
            RGBOverride = new PortConnector(this, (byte)Connectors.RGBOverride, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 0xFFFF)) { CanChangeLimits = false };
            // Receives the CHARX code from SetCHARXColor; SendImmediately is set only on this
            // connector.
            CHARXOut = new PortConnector(this, (byte)Connectors.CHARXOut, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 0xFFFF)) { CanChangeLimits = false, SendImmediately = true };
            LEDPeriod = new PortConnector(this, (byte)Connectors.LEDPeriod, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 0xFFFF)) { CanChangeLimits = false };
            ToggleColors = new PortConnector(this, (byte)Connectors.ToggleColors, false, true, new PortConnectorValues(PortConnectorValueTypes.Boolean)) { CanChangeLimits = false };
            SYNCInp = new PortConnector(this, (byte)Connectors.SYNCInp, true, false, new PortConnectorValues(PortConnectorValueTypes.Boolean)) { CanChangeLimits = false };
            // SYNCInp and SYNCOut start at Min so they hold a value before the first sync step;
            // ActivateStepId reads SYNCOut.Value.Value directly to decide which way to flip.
            SYNCInp.Value = SYNCInp.Min;
            SYNCOut = new PortConnector(this, (byte)Connectors.SYNCOut, false, true, new PortConnectorValues(PortConnectorValueTypes.Boolean)) { CanChangeLimits = false };
            SYNCOut.Value = SYNCOut.Min;
            StepRepeat = new PortConnector(this, (byte)Connectors.StepRepeat, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 0xFFFF)) { CanChangeLimits = false };
            // Upper limit 0x8000000000000 (2^51) matches the cap applied in SetActiveSec.
            ActiveSec = new PortConnector(this, (byte)Connectors.ActiveSec, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 0x8000000000000)) { CanChangeLimits = false };
            Out16 = new PortConnector(this, (byte)Connectors.Out16, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 0xFFFF)) { CanChangeLimits = false };
            OutR = new PortConnector(this, (byte)Connectors.OutR, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 0xFF)) { CanChangeLimits = false };
            OutG = new PortConnector(this, (byte)Connectors.OutG, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 0xFF)) { CanChangeLimits = false };
            OutB = new PortConnector(this, (byte)Connectors.OutB, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 0xFF)) { CanChangeLimits = false };
            RelR = new PortConnector(this, (byte)Connectors.RelR, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 0xFFFF)) { CanChangeLimits = false };
            RelG = new PortConnector(this, (byte)Connectors.RelG, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 0xFFFF)) { CanChangeLimits = false };
            RelB = new PortConnector(this, (byte)Connectors.RelB, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 0xFFFF)) { CanChangeLimits = false };
            // Polarity outputs are 0 or 1, set from the step's PolR/PolG/PolB booleans in
            // ActivateNextStep.
            PolR = new PortConnector(this, (byte)Connectors.PolR, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 1));
            PolG = new PortConnector(this, (byte)Connectors.PolG, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 1));
            PolB = new PortConnector(this, (byte)Connectors.PolB, false, true, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 0, 1));

            ConnectorList.Add(LEDStepsName);
            ConnectorList.Add(SignalId);
            ConnectorList.Add(ParkWarn);
            ConnectorList.Add(Current);
            ConnectorList.Add(Out16);
            ConnectorList.Add(OutR);
            ConnectorList.Add(OutG);
            ConnectorList.Add(OutB);
            ConnectorList.Add(ToggleColors);
            ConnectorList.Add(StepRepeat);
            ConnectorList.Add(ActiveSec);
            ConnectorList.Add(RGBOverride);
            ConnectorList.Add(CHARXOut);
            ConnectorList.Add(LEDPeriod);
            ConnectorList.Add(RelR);
            ConnectorList.Add(RelG);
            ConnectorList.Add(RelB);
            ConnectorList.Add(PolR);
            ConnectorList.Add(PolG);
            ConnectorList.Add(PolB);
            ConnectorList.Add(SYNCInp);
            ConnectorList.Add(SYNCOut);

            // Loads the default set so that _ledSteps and the SignalId limits exist before any
            // input arrives.
            _ledSteps = LEDSignalManager.GetStepsByName("SISSY");
            _currentStepsName = "SISSY";
            SignalId.SetValueTypeOrLimits(PortConnectorValueTypes.Number, 0, _ledSteps.Length - 1, 0, true);
            // Static event subscription; Dispose removes it again, otherwise the manager would
            // keep calling a disposed port.
            LEDSignalManager.StepsChanged += BlinkPort_StepsChanged;

            // MinMS 10 is set on the timer; ActionCallback runs on each expiry and stops the timer
            // first, so every start is used once.
            _actionTimer = new TimerMfc(ActionCallback, null);
            _actionTimer.MinMS = 10;
            _actionTimer.Name = "Action:" + this.Name;
        }

        /// <summary>
        /// The sender is the name of the changed step list; only a change to the list in use
        /// reloads. If the lookup returns null the old array is kept, but the step is still
        /// restarted.
        /// </summary>
        private void BlinkPort_StepsChanged(object sender)
        {
            string blinkportName = sender as string;
            if (null != blinkportName)
            {
                if (blinkportName.Equals(_currentStepsName))
                {
                    LEDStep[] steps = LEDSignalManager.GetStepsByName(_currentStepsName);
                    if (null != steps)
                        _ledSteps = steps;
                    RestartStepAfterChange();
                }
            }
        }

        /// <summary>
        /// Stops pending timer work, re-limits SignalId to the current list and activates the
        /// selected step directly, bypassing the minimum display queue. Example: the list shrinks
        /// from 5 to 3 steps while SignalId is 4, so SignalId becomes 0 and step 0 is shown.
        /// </summary>
        private void RestartStepAfterChange()
        {
            PortMonitorEnter();
            try
            {
                _actionTimer.Stop();
                SignalId.SetValueTypeOrLimits(PortConnectorValueTypes.Number, 0, _ledSteps.Length - 1, 0, true);
                // A value that is missing, not above 0 or beyond the list is forced to 0, so the
                // cast below always yields a valid index.
                if (!SignalId.Value.HasValueGT0 || (int)SignalId.Value.Value >= _ledSteps.Length)
                    SignalId.Value = 0;
                ActivateStepId((int)SignalId.Value.Value);
            }
            finally
            {
                PortMonitorExit();
            }
        }

        /// <summary>
        /// Restarts after the base start because ActivateNextStep and ActivateStepId only arm
        /// timers and minimum display times while the schema is running.
        /// </summary>
        public override void SchemaStarted()
        {
            base.SchemaStarted();
            RestartStepAfterChange();
        }

        /// <summary>
        /// Shows step 0 first and then stops the timer, so any timer that ActivateStepId armed for
        /// step 0 is cancelled before the base stop.
        /// </summary>
        public override void SchemaStopping()
        {
            LogMfc.Debug("BlinkPortMfc Stopping " + Name);
            ActivateStepId(0);
            _actionTimer.Stop();
            base.SchemaStopping();
            LogMfc.Debug("BlinkPortMfc Stopped " + Name);
        }

        /// <summary>
        /// The timer is stopped before it is disposed and set to null; the static event handler is
        /// removed before the connectors are released.
        /// </summary>
        public override void Dispose()
        {
            _actionTimer.Stop();
            _actionTimer.Dispose();
            _actionTimer = null;
            LEDSignalManager.StepsChanged -= BlinkPort_StepsChanged;
            DisposeConnector(ref LEDStepsName);
            DisposeConnector(ref SignalId);
            DisposeConnector(ref ParkWarn);
            DisposeConnector(ref Current);
            DisposeConnector(ref Out16);
            DisposeConnector(ref OutR);
            DisposeConnector(ref OutG);
            DisposeConnector(ref OutB);
            DisposeConnector(ref ToggleColors);
            DisposeConnector(ref StepRepeat);
            DisposeConnector(ref ActiveSec);
            DisposeConnector(ref RGBOverride);
            DisposeConnector(ref CHARXOut);
            DisposeConnector(ref LEDPeriod);
            DisposeConnector(ref RelR);
            DisposeConnector(ref RelG);
            DisposeConnector(ref RelB);
            DisposeConnector(ref PolR);
            DisposeConnector(ref PolG);
            DisposeConnector(ref PolB);
            DisposeConnector(ref SYNCInp);
            DisposeConnector(ref SYNCOut);
            base.Dispose();
        }

        /// <summary>
        /// Losing the enable blanks the outputs with OutOfOrder; regaining it recomputes from the
        /// current SignalId.
        /// </summary>
        public override void OnFreigabeChanged()
        {
            PortMonitorEnter();
            try
            {
                base.OnFreigabeChanged();
                if (!FreigabeEuI)
                {
                    SetNullReason(NullReasons.OutOfOrder);
                    return;
                }
                ComputeResult();
            }
            finally
            {
                PortMonitorExit();
            }
        }

        /// <summary>
        /// Numeric outputs receive the reason value, while RGBOverride and CHARXOut are set to
        /// plain null through the DummyClass cast. SYNC, StepRepeat, ActiveSec and ToggleColors
        /// keep their values.
        /// </summary>
        private void SetNullReason(NullReasons nullReason)
        {
            Current.Value = nullReason;
            OutR.Value = nullReason;
            OutG.Value = nullReason;
            OutB.Value = nullReason;
            Out16.Value = nullReason;
            RelR.Value = nullReason;
            RelG.Value = nullReason;
            RelB.Value = nullReason;
            PolR.Value = nullReason;
            PolG.Value = nullReason;
            PolB.Value = nullReason;
            LEDPeriod.Value = nullReason;
            RGBOverride.Value = (DummyClass)null;
            CHARXOut.Value = (DummyClass)null;
        }


        /// <summary>
        /// Does nothing, so step state, queue and outputs survive a reset.
        /// </summary>
        public override void ResetValues(bool complete)
        {
        }

        /// <summary>
        /// Dispatches on which input changed. Exceptions are reported through
        /// MsgMfc.SendCVCException instead of reaching the caller.
        /// </summary>
        public override void ConnectorValueChanged(PortConnector connector)
        {
            try
            {
                base.ConnectorValueChanged(connector);
                if (connector == SignalId)
                {
                    if (Trace)
                        if (SignalId.Value.HasValue)
                            LogMfc.Debug("BlinkPortMfc SignalId=" + SignalId.Value.Value);
                    ComputeResult();
                }
                else if (connector == SYNCInp)
                {
                    // React only when SYNCInp carries a value that differs from SYNCOut; SYNCOut
                    // is then set to match, so the same incoming level is handled once.
                    if (SYNCInp.Value.HasValue)
                    {
                        if (!SYNCOut.Value.HasValue || SYNCOut.Value.Value != SYNCInp.Value.Value)
                        {
                            if (_currentStep?.SyncRequired == true)
                            {
                                // skip if startup
                                if (ActiveSec.Value.HasValue)
                                {
                                    // ActiveSec holds seconds since activation as last written by
                                    // the timer, so the test only passes for a sync step that has
                                    // run more than 300 seconds.
                                    if (ActiveSec.Value.Value > 300)
                                    {
                                        // Re-syncs by briefly showing step 0: the current step is
                                        // saved, step 0 is activated now, then the saved step is
                                        // restored as the pending one.
                                        int xx = _currentStepId;
                                        LEDStep yy = _currentStep;
                                        // in defaultstep and wait for newstep
                                        _nextStepId = 0;
                                        _nextStep = _ledSteps[0];
                                        _actionTimer.Stop();
                                        ActivateNextStep("SYNCInput");
                                        // Restored after ActivateNextStep because that call clears
                                        // _nextStep.
                                        _nextStepId = xx;
                                        _nextStep = yy;
                                        // Replaces the timer that ActivateNextStep just armed, so
                                        // the saved step is reactivated on the next SyncronMs
                                        // boundary.
                                        _timerAction = TimerActions.StartSync;
                                        SetClockAllignedTimer(_nextStep.SyncronMs, "SyncStepId " + _nextStepId, 0);
                                    }
                                }
                            }
                            SYNCOut.Value = SYNCInp.Value.Value;
                        }
                    }
                }
                else if (connector == ParkWarn)
                {
                    // Recomputes the CHARX code from the current colour with the new park warning
                    // state.
                    SetCHARXColor();
                }
                else if (connector == LEDStepsName)
                {
                    // An unknown name is rejected by writing the current name back; a known one
                    // swaps the list and restarts the step.
                    string tempName = string.Empty;
                    if (LEDStepsName.Value.HasValue)
                    {
                        tempName = LEDStepsName.Value.ToString();
                        if (!tempName.Equals(_currentStepsName))
                        {
                            LEDStep[] steps = LEDSignalManager.GetStepsByName(tempName);
                            if (null != steps)
                            {
                                _ledSteps = steps;
                                _currentStepsName = tempName;
                                RestartStepAfterChange();
                            }
                            else
                            {
                                LEDStepsName.Value = new DoubleN(_currentStepsName);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendCVCException(connector, ex);
            }
        }

        /// <summary>
        /// Ignores input while disabled or while SignalId has no value; otherwise it shows the
        /// requested step now or queues it.
        /// </summary>
        public override void ComputeResult()
        {
            if (!FreigabeEuI || !SignalId.Value.HasValue)
            {
                if (Trace)
                    LogMfc.Debug("BlinkPortMfc SKIP !FreigabeEuI or !HasValue");
                return;
            }
            PortMonitorEnter();
            try
            {
                int stepid = (int)SignalId.Value.Value;
                // Indexes past the end of the list fall back to step 0.
                if (stepid >= _ledSteps.Length)
                    stepid = 0;
                // here apply minimum display
                if (DateTime.UtcNow.Ticks < _currentStepUntilTicks || _waitingSteps.Count > 0)
                {
                    if (Trace)
                        LogMfc.Debug("BlinkPortMfc ENQUEUE stepid=" + stepid);
                    _waitingSteps.Enqueue(stepid);
                    return;
                }

                ActivateStepId(stepid);
            }
            finally
            {
                PortMonitorExit();
            }
        }

        /// <summary>
        /// Sync steps are not shown at once: SYNCOut flips between Min and Max to produce an edge,
        /// and the step is stored as pending for a timer aligned to its SyncronMs. Other steps are
        /// shown immediately after any pending timer is stopped.
        /// </summary>
        private void ActivateStepId(int stepId)
        {
            if (_ledSteps.Length > stepId && _ledSteps[stepId] != null)
            {
                if (_ledSteps[stepId].SyncRequired && FunctionBlock.Schema.IsRunning)
                {
                    if (SYNCOut != null && SYNCInp != null)
                    {
                        if (SYNCOut.Value.Value == SYNCOut.Min)
                            SYNCOut.Value = SYNCOut.Max;
                        else
                            SYNCOut.Value = SYNCOut.Min;
                    }
                    _nextStepId = stepId;
                    _nextStep = _ledSteps[stepId];
                    _timerAction = TimerActions.StartSync;
                    if (Trace)
                        LogMfc.Debug("BlinkPortMfc SetClockAlignedTimer stepid=" + stepId + " in " + _nextStep.SyncronMs + "ms");
                    SetClockAllignedTimer(_nextStep.SyncronMs, "ActivateStepId " + stepId, 0);
                }
                else
                {
                    _nextStepId = stepId;
                    _nextStep = _ledSteps[stepId];
                    _actionTimer.Stop();
                    ActivateNextStep(nameof(ActivateStepId));
                }
            }
            else
                LogMfc.Debug("BlinkPortMfc ERROR stepid=" + stepId + " not less " + _ledSteps.Length);
        }

        /// <summary>
        /// Stops the timer first, then does nothing unless the port is enabled, an action is set
        /// and the schema runs. Toggle and Flash first try the waiting queue; if a queued step was
        /// activated, that activation already rearmed the timer.
        /// </summary>
        private void ActionCallback(object arg)
        {
            _actionTimer.Stop();
            if (FreigabeEuI && _timerAction != TimerActions.None && FunctionBlock.Schema.IsRunning)
            {
                PortMonitorEnter();
                try
                {
                    switch (_timerAction)
                    {
                        case TimerActions.ToggleTransition:
                            if (!WaitingStepHasBeenActivated())
                            {
                                // Transition 0 to 1 only switches colour; 1 back to 0 completes
                                // one cycle. Example: durations 500 and 300 give colour changes
                                // 500 ms and 300 ms apart, and StepRepeat rises by one per 800 ms
                                // cycle, capped at its Max.
                                if (_currentTransId == 0)
                                    _currentTransId = 1;
                                else
                                {
                                    // insert the calc of the runtime seconds
                                    SetActiveSec();
                                    _currentTransId = 0;
                                    if (StepRepeat.Value.Value < StepRepeat.Max)
                                        StepRepeat.Value = StepRepeat.Value.Value + 1;
                                }
                                //Set CurrentColor
                                SetTransitionColor();
                                // The next delay is the duration of the transition just shown;
                                // sync steps round it to a clock boundary, others wait the plain
                                // duration.
                                if (_currentStep.SyncRequired)
                                    SetClockAllignedTimer(_currentStep.Transitions[_currentTransId].Duration, string.Empty);
                                else
                                    _actionTimer.StartMs(_currentStep.Transitions[_currentTransId].Duration);
                            }
                            break;
                        // Flash steps keep one colour; the timer only refreshes ActiveSec once per
                        // clock-aligned second.
                        case TimerActions.Flash:
                            if (!WaitingStepHasBeenActivated())
                            {
                                SetActiveSec();
                                SetClockAllignedTimer(1000, "Flash " + _currentStepId);
                            }
                            break;
                        // Fires for sync steps at their aligned time and shows the pending step.
                        case TimerActions.StartSync:
                            ActivateNextStep(nameof(TimerActions.StartSync));
                            break;
                    }
                }
                finally
                {
                    PortMonitorExit();
                }
            }
        }

        /// <summary>
        /// Returns true only if a queued step was activated, and only once the minimum display time
        /// has passed. Ids beyond the current list are dropped. Example: queue [7, 2] with 5 steps
        /// drops 7 and activates 2. At most one step is activated per call.
        /// </summary>
        private bool WaitingStepHasBeenActivated()
        {
            bool rv = false;
            if (_waitingSteps.Count > 0)
            {
                if (DateTime.UtcNow.Ticks > _currentStepUntilTicks)
                {
                    int stepid = _waitingSteps.Dequeue();
                    while (stepid >= _ledSteps.Length && _waitingSteps.Count > 0)
                        stepid = _waitingSteps.Dequeue();
                    if (stepid < _ledSteps.Length)
                    {
                        ActivateStepId(stepid);
                        rv = true;
                    }
                }
            }
            return rv;
        }

        /// <summary>
        /// Elapsed 100 ns ticks become seconds, are rounded to the connector's DecimalPlaces and
        /// are capped at 2^51. Example: 123,450,000 ticks is 12,345 ms, which gives 12.3 with one
        /// decimal place.
        /// </summary>
        private void SetActiveSec()
        {
            ActiveSec.Value = Math.Min(Math.Round((double)(DateTime.UtcNow.Ticks - _currentStartTicks) / TimeSpan.TicksPerMillisecond / 1000.0, ActiveSec.DecimalPlaces), 0x8000000000000);
        }

        /// <summary>
        /// Requires _nextStep to be set. Makes it current, resets the transition index, StepRepeat
        /// and ActiveSec, writes the step's settings, and while running arms the timer for toggling
        /// (first transition's duration) or flashing (1000 ms), both clock-aligned.
        /// </summary>
        private void ActivateNextStep(string from)
        {
            if (Trace)
                LogMfc.Debug("BlinkPortMfc ActivateNextStep from " + from +
                    " nextStepId=" + _nextStepId + " current=" + _currentStepId);
            _currentStep = _nextStep;
            _currentStepId = _nextStepId;
            _nextStep = null;
            _currentTransId = 0;
            // The minimum display window only starts while the schema runs; otherwise 0 lets the
            // next request through immediately.
            if (_currentStep.MinDisplayMs > 0 && FunctionBlock.Schema.IsRunning)
                _currentStepUntilTicks = DateTime.UtcNow.AddMilliseconds(_currentStep.MinDisplayMs).Ticks;
            else
                _currentStepUntilTicks = 0;

            StepRepeat.Value = 0;
            // Boolean step flags become the connector's Max or Min value.
            ToggleColors.Value = _currentStep.ToggleColors ? ToggleColors.Max : ToggleColors.Min;
            PolR.Value = _currentStep.PolR ? PolR.Max : PolR.Min;
            PolG.Value = _currentStep.PolG ? PolG.Max : PolG.Min;
            PolB.Value = _currentStep.PolB ? PolB.Max : PolB.Min;
            RelR.Value = _currentStep.RelR;
            RelG.Value = _currentStep.RelG;
            RelB.Value = _currentStep.RelB;
            LEDPeriod.Value = _currentStep.LEDPeriod;
            RGBOverride.Value = _currentStep.RGBOverride;
            SetTransitionColor();
            ActiveSec.Value = 0;
            _currentStartTicks = DateTime.UtcNow.Ticks;
            if (FunctionBlock.Schema.IsRunning)
            {
                if (_currentStep.ToggleColors)
                {
                    _timerAction = TimerActions.ToggleTransition;
                    SetClockAllignedTimer(_currentStep.Transitions[_currentTransId].Duration, "ActivateNextStep " + _currentTransId);
                }
                else
                {
                    _timerAction = TimerActions.Flash;
                    SetClockAllignedTimer(1000, "ActivateNextStep " + _currentTransId);
                }
            }
        }

        /// <summary>
        /// The current step's Transitions must contain index _currentTransId. The colour goes out
        /// as separate 0-255 channels, as a 16-bit form and as a 24-bit form, and the CHARX code is
        /// refreshed from it.
        /// </summary>
        private void SetTransitionColor()
        {
            _currentColor = _currentStep.Transitions[_currentTransId].Color;
            OutR.Value = _currentColor.R;
            OutG.Value = _currentColor.G;
            OutB.Value = _currentColor.B;
            Out16.Value = ConvertExt.Color2Ushort(_currentColor);
            Current.Value = ConvertExt.Color2UInt(_currentColor);
            SetCHARXColor();
        }

        /// <summary>
        /// Each colour channel above 0 adds its digit. Example: park warning set and colour (255,
        /// 0, 40) gives 0x5000 + 0x05 + 0x500 = 0x5505.
        /// </summary>
        private void SetCHARXColor()
        {
            ushort colorcode = (ParkWarn.Value.HasValueGT0 ? CX_PARKWARN : CX_NORMAL);
            if (_currentColor.R > 0)
                colorcode += CX_RED;
            if (_currentColor.G > 0)
                colorcode += CX_GREEN;
            if (_currentColor.B > 0)
                colorcode += CX_BLUE;
            CHARXOut.Value = colorcode;
        }

        /// <summary>
        /// Waits until the next multiple of deltaMs in UTC time of day, plus offset, so ports using
        /// the same period fire together. Example: 12,345,678 ms into the day with deltaMs 1000
        /// gives dms 678 and a delay of 322 ms. A deltaMs of 0 throws DivideByZeroException.
        /// </summary>
        private void SetClockAllignedTimer(int deltaMs, string info, int offset = 0)
        {
            int dms = (int)DateTime.UtcNow.TimeOfDay.TotalMilliseconds % deltaMs;
            int delta = deltaMs - dms + offset;
            _actionTimer.StartMs(delta);
        }



        #region ISerializeMfc Members

        /// <summary>
        /// The version byte precedes the base data, and DeSerialize reads them in the same order.
        /// </summary>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(_versionNumber);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // At end of stream ReadByte returns -1, which becomes 255 here and leads to
            // NotSupportedException.
            byte version = (byte)stream.ReadByte();
            if (version == 1)//!!!Update on change
            {
                base.DeSerialize(serializer, stream);
            }
            else
                throw new NotSupportedException("BlinkPortMfc can't DeSerialize VersionNumber=" + version);
        }

        #endregion
    }

    /// <summary>
    /// Settings for one selectable step; ActivateNextStep copies them to the outputs. Toggle steps
    /// read Transitions at index 0 and 1, and other steps read index 0. SyncronMs is the alignment
    /// period and MinDisplayMs the time requests are queued.
    /// </summary>
    public class LEDStep
    {
        public LEDTransition[] Transitions { get; set; } = new LEDTransition[0];
        public bool ToggleColors { get; set; }
        public bool SyncRequired { get; set; }
        public int Repeat { get; set; }
        public ushort RGBOverride { get; set; }
        public int SyncronMs { get; set; }
        public int MinDisplayMs { get; set; }
        public ushort LEDPeriod { get; set; }
        public ushort RelR { get; set; }
        public ushort RelG { get; set; }
        public ushort RelB { get; set; }
        public bool PolR { get; set; }
        public bool PolG { get; set; }
        public bool PolB { get; set; }
    }

    /// <summary>
    /// One colour phase of a step; Duration sets how long it stays before the toggle timer
    /// switches.
    /// </summary>
    public class LEDTransition
    {
        public Color Color { get; set; }
        public int Duration { get; set; } //Milliseconds
        public int Repeat { get; set; }
    }
}
