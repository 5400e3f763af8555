/*
 * Drives a port's Current output from its Input through a timed on/off state machine, and exposes
 * the durations as port connectors. Input edges, connector edits, enable changes and timer
 * callbacks all lead to computationFinally, which runs under the port monitor. While the schema
 * runs, it moves between an on phase (dtInputOn set) and an off phase (dtInputOff set), and arms a
 * single TimerMfc for the next deadline. refineToEighthMS snaps deadlines to a 100 ms grid, and
 * the snap amount is kept in incTicksByOffset so that elapsed-time checks stay consistent. Time
 * spent in the on phase is added to the run-time connector, which Reset or an external edit can
 * zero or overwrite.
 */
using System;
using System.Text;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;



namespace Lorralor.Assemble.Model.Ports
{
	public class TimerBaseMfc : IDisposable
	{
		/// <summary>
		/// Each value equals the ConID that the constructor or CheckDelayedStartConnector passes
		/// for the matching connector; for example, OnTimeMin is 13 and DelayedStart is 22.
		/// </summary>
		public enum Connectors : byte
		{
			Input = 11,
			OnTimeMax = 12,
			OnTimeMin = 13,
			OffTimeMax = 14,
			OffTimeMin = 15,
			Nachlaufzeit = 16,
			Verzoegerung = 17,
			Laufzeit = 18,
			Reset = 19,
			DelayedStart = 22
		}

		/// <summary>
		/// The only deadline timer; each phase deadline re-arms it through refineToEighthMS, which
		/// keeps whichever deadline is earlier.
		/// </summary>
		private TimerMfc timer;

		/// <summary>
		/// Ticks by which the last refined deadline was moved onto the grid. The steady-state
		/// checks add it back as seconds, so 300000 ticks adds 0.03 s.
		/// </summary>
		private long incTicksByOffset;

		/// <summary>
		/// True while an input edge is still being processed (delay, minimum time, or phase switch
		/// not yet done). It goes false once the new phase is set up or the phase already matched
		/// the input.
		/// </summary>
		private bool isInputOn;

		/// <summary>
		/// Deadline of the current after-run or delayed-on wait; the two waits share it, since only
		/// one applies for a given input state.
		/// </summary>
		private DateTime whenToStop;

		/// <summary>
		/// Start of the on phase, or MinValue when no on phase is active; it may sit a few ms
		/// before the real switch time by the snap offset.
		/// </summary>
		private DateTime dtInputOn = DateTime.MinValue;

		/// <summary>
		/// Start of the off phase, or MinValue when none is active; both this and dtInputOn being
		/// set is treated as an inconsistent state.
		/// </summary>
		private DateTime dtInputOff = DateTime.MinValue;

		/// <summary>
		/// When the after-run wait began after the input went off, or MinValue if no wait is in
		/// progress.
		/// </summary>
		private DateTime dtInputOffStart = DateTime.MinValue;

		private DateTime dtInputOnStart = DateTime.MinValue;

		/// <summary>
		/// Start of the current run-time segment; the time from here to the end of the on phase is
		/// added to durationTicks.
		/// </summary>
		private DateTime dtRunStart = DateTime.MinValue;

		/// <summary>
		/// Accumulated on-phase time in 100 ns ticks. durationSeconds is always derived from it by
		/// dividing by 1E+07.
		/// </summary>
		private long durationTicks;

		private double durationSeconds;

		public PortConnector Current;

		public PortConnector Input;

		private PortConnector connectorOnTimeMax;

		private PortConnector connectorOnTimeMin;

		private PortConnector connectorOffTimeMax;

		private PortConnector connectorOffTimeMin;

		private PortConnector connectorAfterRunTime;

		private PortConnector connectorDelayedOnTime;

		private PortConnector connectorRunTime;

		private PortConnector connectorReset;

		private PortConnector connectorDelayedStart;

		/// <summary>
		/// Last run-time value this class wrote or accepted. ConnectorValueChanged compares against
		/// it so that its own writes are not taken as user edits.
		/// </summary>
		private double orgSeconds;

		/// <summary>
		/// Value written to a non-Boolean Current during the on phase: Input.Max at first, then the
		/// last non-off input value that IsInputOff saw.
		/// </summary>
		protected double dOnValue;

		private PortBaseMfc port;

		/// <summary>
		/// Reference tick for the 100 ms deadline grid; 0 means no reference. It is set when a
		/// timer chain starts and cleared once no timer is running.
		/// </summary>
		private long offsetMS;

		private bool manualMode;

		/// <summary>
		/// The time connectors all share value types and decimals. The run-time connector differs
		/// from them in being read-only and in using 0.0 where the others use 1.0. DelayedStart is
		/// only created and listed when the schema VersionNumber is 28 or more. The timer needs the
		/// port's name, so it is built last.
		/// </summary>
		public TimerBaseMfc(PortConnector pcCurrent, PortConnector pcInput)
		{
			port = pcCurrent.Port;
			Current = pcCurrent;
			Input = pcInput;
			// Keeps Current's value type and limits in line with Input whenever the input is
			// reconfigured.
			Input.LimitsChanged += Input_ValueTypeOrLimitsChanged;
			Input.ValueTypeChanged += Input_ValueTypeOrLimitsChanged;
			dOnValue = Input.Max;
			connectorOnTimeMin = new PortConnector(port, 13, isService: false, readOnly: false, new PortConnectorValues(PortConnectorValueTypes.ServiceAndFloatingPoint | PortConnectorValueTypes.Number, 3, 1.0, int.MaxValue));
			connectorOnTimeMin.Send2Flash = true;
			connectorOnTimeMin.AlternateValueTypes = new PortConnectorValueTypes[1]
			{
				PortConnectorValueTypes.Number
			};
			connectorOnTimeMax = new PortConnector(port, 12, isService: false, readOnly: false, new PortConnectorValues(PortConnectorValueTypes.ServiceAndFloatingPoint | PortConnectorValueTypes.Number, 3, 1.0, int.MaxValue));
			connectorOnTimeMax.Send2Flash = true;
			connectorOnTimeMax.AlternateValueTypes = new PortConnectorValueTypes[1]
			{
				PortConnectorValueTypes.Number
			};
			connectorOffTimeMin = new PortConnector(port, 15, isService: false, readOnly: false, new PortConnectorValues(PortConnectorValueTypes.ServiceAndFloatingPoint | PortConnectorValueTypes.Number, 3, 1.0, int.MaxValue));
			connectorOffTimeMin.Send2Flash = true;
			connectorOffTimeMin.AlternateValueTypes = new PortConnectorValueTypes[1]
			{
				PortConnectorValueTypes.Number
			};
			connectorOffTimeMax = new PortConnector(port, 14, isService: false, readOnly: false, new PortConnectorValues(PortConnectorValueTypes.ServiceAndFloatingPoint | PortConnectorValueTypes.Number, 3, 1.0, int.MaxValue));
			connectorOffTimeMax.Send2Flash = true;
			connectorOffTimeMax.AlternateValueTypes = new PortConnectorValueTypes[1]
			{
				PortConnectorValueTypes.Number
			};
			connectorAfterRunTime = new PortConnector(port, 16, isService: false, readOnly: false, new PortConnectorValues(PortConnectorValueTypes.ServiceAndFloatingPoint | PortConnectorValueTypes.Number, 3, 1.0, int.MaxValue));
			connectorAfterRunTime.Send2Flash = true;
			connectorAfterRunTime.AlternateValueTypes = new PortConnectorValueTypes[1]
			{
				PortConnectorValueTypes.Number
			};
			connectorDelayedOnTime = new PortConnector(port, 17, isService: false, readOnly: false, new PortConnectorValues(PortConnectorValueTypes.ServiceAndFloatingPoint | PortConnectorValueTypes.Number, 3, 1.0, int.MaxValue));
			connectorDelayedOnTime.Send2Flash = true;
			connectorDelayedOnTime.AlternateValueTypes = new PortConnectorValueTypes[1]
			{
				PortConnectorValueTypes.Number
			};
			connectorRunTime = new PortConnector(port, 18, isService: false, readOnly: true, new PortConnectorValues(PortConnectorValueTypes.ServiceAndFloatingPoint | PortConnectorValueTypes.Number, 3, 0.0, int.MaxValue));
			connectorRunTime.Send2Flash = true;
			connectorReset = new PortConnector(port, 19, isService: false, readOnly: false, PortConnectorValueTypes.Boolean);
			connectorReset.CanChangeLimits = false;
			// Reset starts at its Min. ConnectorValueChanged treats only a change to Max as a
			// reset request.
			connectorReset.Value = (DoubleN)connectorReset.Min;
			port.ConnectorList.Add(Current);
			port.ConnectorList.Add(Input);
			port.ConnectorList.Add(connectorOnTimeMin);
			port.ConnectorList.Add(connectorOnTimeMax);
			port.ConnectorList.Add(connectorOffTimeMin);
			port.ConnectorList.Add(connectorOffTimeMax);
			port.ConnectorList.Add(connectorAfterRunTime);
			port.ConnectorList.Add(connectorDelayedOnTime);
			port.ConnectorList.Add(connectorRunTime);
			port.ConnectorList.Add(connectorReset);
			if (port.FunctionBlock != null && port.FunctionBlock.Schema != null && port.FunctionBlock.Schema.VersionNumber >= 28)
			{
				CheckDelayedStartConnector();
				port.ConnectorList.Add(connectorDelayedStart);
			}
			timer = new TimerMfc(new TimerCallback(iterateCallback), null);
			timer.MinMS = 10;
			timer.Name = "TimerProcess." + port.Name;
		}

		/// <summary>
		/// Creates the DelayedStart connector only once, so the constructor and
		/// SetSerializeCompatiblity can both call it.
		/// </summary>
		private void CheckDelayedStartConnector()
		{
			if (connectorDelayedStart == null)
			{
				connectorDelayedStart = new PortConnector(port, 22, isService: false, readOnly: false, new PortConnectorValues(PortConnectorValueTypes.Boolean));
				connectorDelayedStart.Send2Flash = true;
			}
		}

		/// <summary>
		/// False when the connector does not exist, so older schemas never suppress value changes.
		/// </summary>
		public bool IsDelayedStart
		{
			get
			{
				if (connectorDelayedStart != null)
				{
					return connectorDelayedStart.Value.HasValueGT0;
				}
				return false;
			}
		}

		/// <summary>
		/// Runs under the port monitor. It marks an edge as pending and clears all phase markers.
		/// When enabled, it seeds a phase from the current output, but it skips the computation
		/// while delayed start is set.
		/// </summary>
		internal void Initialize()
		{
			if (port.Trace)
			{
				MsgMfc.SendTraceMessage(port, "TimerBase.Initialize");
			}
			port.PortMonitorEnter();
			try
			{
				isInputOn = true;
				ResetPortForComputation();
				if (Freigabe)
				{
					CheckStartOnQueue();
					if (connectorDelayedStart == null || !connectorDelayedStart.Value.HasValueGT0)
					{
						ComputeResult();
					}
				}
			}
			finally
			{
				port.PortMonitorExit();
				if (port.Trace)
				{
					MsgMfc.SendTraceMessage(port, "TimerBase.Initialize: finished");
				}
			}
		}

		internal void iterateCallback()
		{
			stopTimer();
		}

		/// <summary>
		/// Unsubscribing from Input's events removes Input's reference to this instance.
		/// DisposeConnector takes each field by ref, and it also handles connectorDelayedStart,
		/// which may never have been created.
		/// </summary>
		public void Dispose()
		{
			timer.Dispose();
			Input.LimitsChanged -= Input_ValueTypeOrLimitsChanged;
			Input.ValueTypeChanged -= Input_ValueTypeOrLimitsChanged;
			port.DisposeConnector(ref connectorOnTimeMax);
			port.DisposeConnector(ref connectorOnTimeMin);
			port.DisposeConnector(ref connectorOffTimeMax);
			port.DisposeConnector(ref connectorOffTimeMin);
			port.DisposeConnector(ref connectorAfterRunTime);
			port.DisposeConnector(ref connectorDelayedOnTime);
			port.DisposeConnector(ref connectorRunTime);
			port.DisposeConnector(ref connectorReset);
			port.DisposeConnector(ref connectorDelayedStart);
		}

		protected virtual void Input_ValueTypeOrLimitsChanged(object sender)
		{
			Current.SetValueTypeAndLimitsLike(Input);
		}

		/// <summary>
		/// complete=true also zeroes the accumulated run time; false only clears the phase markers.
		/// </summary>
		public void ResetValues(bool complete)
		{
			try
			{
				if (port.Trace)
				{
					MsgMfc.SendTraceMessage(port, "TimerBase.ResetValues() start");
				}
				ResetPortForComputation();
				if (complete)
				{
					ResetRunTime();
				}
				if (port.Trace)
				{
					MsgMfc.SendTraceMessage(port, "TimerBase.ResetValues() finished");
				}
			}
			catch (Exception ex)
			{
				MsgMfc.SendExceptionMessage(port, "TimerBase.ResetValues()", ex);
			}
		}

		/// <summary>
		/// Puts every phase and wait marker back to MinValue, meaning "not active". It does not
		/// touch the timer, offsetMS, or the accumulated duration.
		/// </summary>
		private void ResetPortForComputation()
		{
			if (port.Trace)
			{
				MsgMfc.SendTraceMessage(port, "TimerBase: ComputationStart.ctor: reset time");
			}
			dtInputOff = DateTime.MinValue;
			dtInputOn = DateTime.MinValue;
			dtRunStart = DateTime.MinValue;
			dtInputOffStart = DateTime.MinValue;
			dtInputOnStart = DateTime.MinValue;
			if (port.Trace)
			{
				MsgMfc.SendTraceMessage(port, "TimerBase: ComputationStart.ctor: reset time finished");
			}
		}

		private void stopTimer()
		{
			if (timer.IsRunning)
			{
				timer.Stop();
				if (port.Trace)
				{
					MsgMfc.SendTraceMessage(port, "TimerBase.stopTimer()");
				}
			}
		}

		/// <summary>
		/// Aligns the target to a 100 ms (1,000,000-tick) grid measured from offsetMS, unless it is
		/// within 5 ms of a grid line. Example: with a target 230 ms past the reference, offset is
		/// 300000 and the target moves back to 200 ms. With a target 270 ms past, offset becomes
		/// -300000 and the target moves forward to 300 ms. A target before the reference gives a
		/// negative remainder, which the &lt; 50000 test turns into 0.
		/// </summary>
		private bool refineToEighthMS(long ticks, out long offset, string name)
		{
			if (offsetMS > 0)
			{
				offset = (ticks - offsetMS) % 1000000;
				if (offset < 50000 || offset > 950000)
				{
					offset = 0L;
				}
				else if (offset > 500000)
				{
					offset -= 1000000;
					ticks -= offset;
				}
				else
				{
					ticks -= offset;
				}
			}
			else
			{
				offset = 0L;
			}
			// If a running timer already fires at or before this target, it is kept and false is
			// returned. Callers then do not apply the offset to their phase start.
			if (timer.IsRunning && timer.StartTicks <= ticks)
			{
				long num = (ticks - DateTime.Now.Ticks) / 10000;
				if (port.Trace)
				{
					MsgMfc.SendTraceMessage(port, "TimerBase.refine:" + name + " not refining:" + offset + " timer remains:" + num);
				}
				return false;
			}
			timer.Startticks(ticks);
			// Shifts of more than 25 ms are always logged, even with trace off.
			if (offset > 250000 || offset < -250000 || port.Trace)
			{
				long num2 = (ticks - DateTime.Now.Ticks) / 10000;
				MsgMfc.SendTraceMessage(port, "TimerBase.refine:" + name + " refining " + offset + " timer remains:" + num2 + (timer.IsRunning ? " running" : "") + " timer:" + timer.StartMS);
			}
			return true;
		}

		/// <summary>
		/// Publishes the run time only while an on segment is open. It shows the stored duration
		/// plus the live segment without changing durationTicks: with 10 s stored and a segment
		/// started 2.5 s ago, it shows 12.5. A pending Reset request is also cleared here.
		/// </summary>
		public void GetLaufzeit()
		{
			try
			{
				if (dtInputOn != DateTime.MinValue && dtRunStart != DateTime.MinValue)
				{
					DateTime now = DateTime.Now;
					orgSeconds = MathMfc.Round(durationSeconds + (now.Ticks - dtRunStart.Ticks) / 1E+07, connectorRunTime.DecimalPlaces);
					connectorRunTime.Value = (DoubleN)orgSeconds;
					if (connectorReset.Value == (DoubleN)connectorReset.Max)
					{
						connectorReset.Value = (DoubleN)connectorReset.Min;
					}
				}
			}
			catch (Exception ex)
			{
				MsgMfc.SendExceptionMessage(port, "TimerBase.GetLaufzeit()", ex);
			}
		}

		/// <summary>
		/// Closes the current run segment by adding now minus dtRunStart to the total. Example: 4 s
		/// stored plus a 1.5 s segment makes 55,000,000 ticks, shown as 5.5. Callers clear
		/// dtRunStart afterwards so the segment is not counted twice.
		/// </summary>
		private void incDurationByToEnQueue(DateTime now)
		{
			if (dtRunStart != DateTime.MinValue)
			{
				TimeSpan timeSpan = now.Subtract(dtRunStart);
				durationTicks += timeSpan.Ticks;
				durationSeconds = durationTicks / 1E+07;
				orgSeconds = MathMfc.Round(durationSeconds, connectorRunTime.DecimalPlaces);
				connectorRunTime.Value = (DoubleN)orgSeconds;
			}
		}

		/// <summary>
		/// Single entry point for connector changes. Input edges go to Input_Changed, time settings
		/// trigger a recomputation, and Reset and run-time edits adjust the accumulated duration.
		/// </summary>
		public void ConnectorValueChanged(PortConnector connector)
		{
			try
			{
				// While delayed start is set, every change is dropped until the schema reports
				// running.
				if (IsDelayedStart && !port.FunctionBlock.Schema.IsRunning)
				{
					if (port.Trace)
					{
						MsgMfc.SendTraceMessage(port, "TimerBase.CVC: <" + connector.ConID + "> suppressed while delayed startup isn't completed");
					}
					return;
				}
				if (port.Trace)
				{
					MsgMfc.SendTraceMessage(port, "TimerBase.CVC: \"" + connector.ConID + "\"" + (port.FunctionBlock.Schema.IsStarting ? " starting" : "") + (port.FunctionBlock.Schema.IsRunning ? " running" : ""));
				}
				if (connector == Input)
				{
					Input_Changed(connector);
				}
				else if (connector == connectorOnTimeMax || connector == connectorOnTimeMin || connector == connectorOffTimeMax || connector == connectorOffTimeMin || connector == connectorDelayedOnTime || connector == connectorAfterRunTime)
				{
					connector_Changed(connector);
				}
				else if (connector == connectorReset)
				{
					if (connectorReset.Value == (DoubleN)connectorReset.Max)
					{
						// If an on phase is open, a new segment starts now, so time before the
						// reset is not added back later.
						if (dtInputOn != DateTime.MinValue)
						{
							dtRunStart = DateTime.Now;
						}
						ResetRunTime();
					}
				}
				else if (connector == connectorRunTime && connectorRunTime.Value.HasValue && connectorRunTime.Value.Value != orgSeconds)
				{
					// An external edit becomes the new total. Restarting the open segment at now
					// keeps the already elapsed part from being counted on top of it.
					orgSeconds = connectorRunTime.Value.Value;
					durationSeconds = connectorRunTime.Value.Value;
					durationTicks = (long)(durationSeconds * 1E+07);
					if (dtInputOn != DateTime.MinValue && dtRunStart != DateTime.MinValue)
					{
						dtRunStart = DateTime.Now;
					}
				}
			}
			catch (Exception ex)
			{
				MsgMfc.SendCVCException(connector, ex);
			}
		}

		private void ResetRunTime()
		{
			connectorRunTime.Value = (DoubleN)0.0;
			durationSeconds = 0.0;
			durationTicks = 0L;
		}

		/// <summary>
		/// If both phase markers are set, the state is rebuilt from the current output and an
		/// InitializePort message is sent. Then, if the off phase being active disagrees with the
		/// new input state, the edge is marked pending and any half-done after-run or delayed-on
		/// wait is dropped.
		/// </summary>
		private void Input_Changed(object input)
		{
			if (Freigabe)
			{
				if (dtInputOff != DateTime.MinValue && dtInputOn != DateTime.MinValue)
				{
					ResetPortForComputation();
					CheckStartOnQueue();
					MsgMfc.SendMessage(port, SystemMessageId.InitializePort, "State");
				}
				bool flag = dtInputOff != DateTime.MinValue;
				bool flag2 = IsInputOff();
				if (flag != flag2)
				{
					isInputOn = true;
					dtInputOffStart = DateTime.MinValue;
					dtInputOnStart = DateTime.MinValue;
				}
				computationFinally(flag2);
			}
		}

		/// <summary>
		/// An input is off when it has no value or equals its Min. As a side effect, any other
		/// value is stored in dOnValue for later on phases.
		/// </summary>
		protected virtual bool IsInputOff()
		{
			bool flag = !Input.Value.HasValue || Input.Value.Value == Input.Min;
			if (!flag)
			{
				dOnValue = Input.Value.Value;
			}
			return flag;
		}

		private void connector_Changed(object connector)
		{
			if (Freigabe)
			{
				ComputeResult();
			}
		}

		public bool ManualMode
		{
			get
			{
				return manualMode;
			}
			set
			{
				manualMode = value;
				OnFreigabeChanged();
			}
		}

		/// <summary>
		/// Computation is only enabled outside manual mode and when the port's FreigabeEuI is true.
		/// </summary>
		private bool Freigabe
		{
			get
			{
				if (!manualMode)
				{
					return port.FreigabeEuI;
				}
				return false;
			}
		}

		/// <summary>
		/// Disabling stops the timer and clears the phases but leaves Current as it is. Enabling
		/// rebuilds the phases from the current output and recomputes at once.
		/// </summary>
		public void OnFreigabeChanged()
		{
			try
			{
				if (!Freigabe)
				{
					stopTimer();
					ResetPortForComputation();
				}
				else
				{
					ResetPortForComputation();
					CheckStartOnQueue();
					ComputeResult();
				}
			}
			catch (Exception ex)
			{
				MsgMfc.SendExceptionMessage(port, "Freigabe", ex);
			}
		}

		/// <summary>
		/// Does nothing unless the schema is running. It chooses the phase from Current, not Input:
		/// any value other than Input.Min starts an on phase, and anything else starts an off
		/// phase. It also arms the matching max-time deadline, using the phase start as the grid
		/// reference.
		/// </summary>
		private void CheckStartOnQueue()
		{
			if (!port.FunctionBlock.Schema.IsRunning)
			{
				return;
			}
			isInputOn = true;
			DoubleN value = Current.Value;
			if (value.HasValue && Current.Value.Value != Input.Min)
			{
				dtInputOn = DateTime.Now;
				dtRunStart = dtInputOn;
				value = connectorOnTimeMax.Value;
				if (value.HasValueGT0)
				{
					offsetMS = dtInputOn.Ticks;
					if (refineToEighthMS(dtInputOn.AddSeconds(connectorOnTimeMax.Value.Value).Ticks, out var offset2, "delayedOnTimer"))
					{
						incTicksByOffset = offset2;
						// The phase start moves back by the snap offset, so the elapsed time at
						// the snapped deadline matches the setting. Example: OnTimeMax 2.345 s
						// snaps to 2.3 s, giving offset 450000, so dtInputOn moves 45 ms earlier.
						dtInputOn = new DateTime(dtInputOn.Ticks - offset2);
					}
				}
			}
			else
			{
				dtInputOff = DateTime.Now;
				value = connectorOffTimeMax.Value;
				if (value.HasValueGT0)
				{
					offsetMS = dtInputOff.Ticks;
					if (refineToEighthMS(dtInputOff.AddSeconds(connectorOffTimeMax.Value.Value).Ticks, out var offset, "delayedOffTimer"))
					{
						incTicksByOffset = offset;
						dtInputOff = new DateTime(dtInputOff.Ticks - offset);
					}
				}
			}
		}

		/// <summary>
		/// Timer callback: it stops the timer before recomputing, so the computation can arm the
		/// next deadline, and it only recomputes while enabled.
		/// </summary>
		private void iterateCallback(object job)
		{
			timer.Stop();
			if (Freigabe)
			{
				ComputeResult();
			}
		}

		public void ComputeResult()
		{
			computationFinally(IsInputOff());
		}

		/// <summary>
		/// Runs the phase state machine under the port monitor. flag means "on phase active" and
		/// flag2 means "off phase active"; after the transitions they decide whether Current is set
		/// to its on value or its Min. When the schema is starting, nothing is written. When it is
		/// neither running nor starting, the input passes straight through unless an after-run or
		/// delayed-on time is greater than 0.
		/// </summary>
		private void computationFinally(bool isInputoff)
		{
			port.PortMonitorEnter();
			try
			{
				DateTime now = DateTime.Now;
				DoubleN value;
				DateTime when;
				DateTime limit;
				StringBuilder stringBuilder = null;
				if (port.Trace)
				{
					stringBuilder = new StringBuilder();
				}
				if (port.FunctionBlock.Schema.IsRunning)
				{
					bool flag = dtInputOn != DateTime.MinValue;
					bool flag2 = dtInputOff != DateTime.MinValue;
					// Inconsistent state: the phase that disagrees with the input is dropped and
					// its max-time deadline re-armed. This is then reported as an
					// UndoingChattering message, built even when trace is off.
					if (flag && flag2)
					{
						if (stringBuilder == null)
						{
							stringBuilder = new StringBuilder("TimerBase.CVC:\"" + port.Name + "\"");
						}
						isInputOn = true;
						if (isInputoff)
						{
							flag2 = false;
							dtInputOff = DateTime.MinValue;
							value = connectorOnTimeMax.Value;
							if (value.HasValueGT0)
							{
								when = dtInputOn.AddSeconds(connectorOnTimeMax.Value.Value);
								if (refineToEighthMS(when.Ticks, out var offset, "10"))
								{
									incTicksByOffset = offset;
									if (port.Trace)
									{
										stringBuilder.Append(",off:");
										stringBuilder.Append(incTicksByOffset);
										stringBuilder.Append(" timer:");
										stringBuilder.Append(timer.StartMS);
									}
								}
							}
							else if (port.Trace)
							{
								stringBuilder.Append(",run_OnTime.Off");
							}
						}
						else
						{
							dtInputOn = DateTime.MinValue;
							dtRunStart = DateTime.MinValue;
							flag = false;
							value = connectorOffTimeMax.Value;
							if (value.HasValueGT0)
							{
								when = dtInputOff.AddSeconds(connectorOffTimeMax.Value.Value);
								if (refineToEighthMS(when.Ticks, out var offset2, "01"))
								{
									incTicksByOffset = offset2;
									if (port.Trace)
									{
										stringBuilder.Append(",on:");
										stringBuilder.Append(incTicksByOffset);
										stringBuilder.Append(" timer:");
										stringBuilder.Append(timer.StartMS);
									}
								}
							}
							else if (port.Trace)
							{
								stringBuilder.Append(",off_OnTime.Off");
							}
						}
						if (port.Trace)
						{
							stringBuilder.Append(",Current:" + Current.Value);
						}
						MsgMfc.SendMessage(port, SystemMessageId.UndoingChattering, new InvalidOperationException("TimerBase.CVC: Double compute " + stringBuilder + " This shouldn\u00b4t happen!"), true);
					}
					double num = 0.0;
					if (flag)
					{
						// Seconds elapsed in the on phase, measured from a start that may already
						// include the snap shift.
						num = TimeSpanExt.GetTotalSeconds(now.Subtract(dtInputOn));
						if (port.Trace)
						{
							stringBuilder.Append(",diff:" + num);
						}
					}
					// Pending edge: the new input state is applied through after-run or delayed-on
					// waits and minimum times before the phase switches.
					if (isInputOn)
					{
						if (port.Trace)
						{
							stringBuilder.Append(",ison");
						}
						if (isInputoff)
						{
							if (flag2)
							{
								isInputOn = false;
							}
							else
							{
								bool flag3 = false;
								value = connectorAfterRunTime.Value;
								if (value.HasValue && flag)
								{
									// After-run wait: on the first pass it records the start and
									// arms whenToStop. Later passes keep waiting until now passes
									// whenToStop, and then fall through to the minimum-on-time
									// check.
									flag3 = true;
									if (dtInputOffStart == DateTime.MinValue)
									{
										dtInputOffStart = now;
										whenToStop = dtInputOffStart.AddSeconds(connectorAfterRunTime.Value.Value);
										if (refineToEighthMS(whenToStop.Ticks, out var offset3, "1") && port.Trace)
										{
											stringBuilder.Append(",on_max_set+run:");
											stringBuilder.Append(" timer:");
											stringBuilder.Append(timer.StartMS);
										}
									}
									else if (now > whenToStop)
									{
										flag3 = false;
									}
									else if (refineToEighthMS(whenToStop.Ticks, out var offset4, "2") && port.Trace)
									{
										stringBuilder.Append(",on_max_remains:");
										stringBuilder.Append(" timer:");
										stringBuilder.Append(timer.StartMS);
									}
								}
								if (!flag3)
								{
									if (flag && connectorOnTimeMin.Value.HasValue)
									{
										// The on phase must last at least OnTimeMin. Before that
										// the timer is armed at the limit and the edge stays
										// pending; after it, the off phase starts and its
										// OffTimeMax deadline is armed.
										limit = dtInputOn.AddSeconds(connectorOnTimeMin.Value.Value);
										flag2 = now > limit;
										if (flag2)
										{
											flag = false;
											isInputOn = false;
											value = connectorOffTimeMax.Value;
											if (value.HasValue)
											{
												value = connectorOffTimeMax.Value;
												when = now.AddSeconds(value.Value);
												if (refineToEighthMS(when.Ticks, out var offset5, "3"))
												{
													incTicksByOffset = offset5;
													if (port.Trace)
													{
														stringBuilder.Append(",on_After_set:");
														stringBuilder.Append(incTicksByOffset);
														stringBuilder.Append(" timer:");
														stringBuilder.Append(timer.StartMS);
													}
													// As in CheckStartOnQueue, the phase start moves
													// back by the snap offset that was applied.
													dtInputOff = new DateTime(now.Ticks - incTicksByOffset);
												}
												else
												{
													dtInputOff = now;
												}
											}
											else
											{
												dtInputOff = now;
											}
											incDurationByToEnQueue(now);
											dtInputOn = DateTime.MinValue;
											dtRunStart = DateTime.MinValue;
											dtInputOffStart = DateTime.MinValue;
										}
										else if (refineToEighthMS(limit.Ticks, out var offset6, "4") && port.Trace)
										{
											stringBuilder.Append(",after_run:");
											stringBuilder.Append(" timer:");
											stringBuilder.Append(timer.StartMS);
										}
									}
									else
									{
										// With no OnTimeMin or no open on phase, the switch to the
										// off phase happens at once.
										flag2 = true;
										flag = false;
										isInputOn = false;
										value = connectorOffTimeMax.Value;
										if (value.HasValue)
										{
											value = connectorOffTimeMax.Value;
											when = now.AddSeconds(value.Value);
											if (refineToEighthMS(when.Ticks, out var offset7, "5"))
											{
												incTicksByOffset = offset7;
												if (port.Trace)
												{
													stringBuilder.Append(",on_set:");
													stringBuilder.Append(incTicksByOffset);
													stringBuilder.Append(" timer:");
													stringBuilder.Append(timer.StartMS);
												}
												dtInputOff = new DateTime(now.Ticks - incTicksByOffset);
											}
											else
											{
												dtInputOff = now;
											}
										}
										else
										{
											dtInputOff = now;
										}
										incDurationByToEnQueue(now);
										dtInputOn = DateTime.MinValue;
										dtRunStart = DateTime.MinValue;
										dtInputOffStart = DateTime.MinValue;
									}
								}
							}
						}
						else if (flag)
						{
							// Input is on and an on phase is already active, so there is nothing
							// to switch.
							isInputOn = false;
						}
						else
						{
							// Delayed-on wait, the mirror of the after-run wait, used while an off
							// phase is open.
							bool flag4 = false;
							value = connectorDelayedOnTime.Value;
							if (value.HasValue && flag2)
							{
								flag4 = true;
								if (dtInputOnStart == DateTime.MinValue)
								{
									dtInputOnStart = now;
									whenToStop = dtInputOnStart.AddSeconds(connectorDelayedOnTime.Value.Value);
									if (refineToEighthMS(whenToStop.Ticks, out var offset8, "1") && port.Trace)
									{
										stringBuilder.Append(",on_max_set+run:");
										stringBuilder.Append(" timer:");
										stringBuilder.Append(timer.StartMS);
									}
								}
								else if (now > whenToStop)
								{
									flag4 = false;
								}
								else if (refineToEighthMS(whenToStop.Ticks, out var offset9, "2") && port.Trace)
								{
									stringBuilder.Append(",on_max_remains:");
									stringBuilder.Append(" timer:");
									stringBuilder.Append(timer.StartMS);
								}
							}
							if (!flag4)
							{
								// The off phase must last at least OffTimeMin before the on phase
								// starts. The new on phase opens a run segment at now and arms its
								// OnTimeMax deadline.
								if (flag2 && connectorOffTimeMin.Value.HasValue)
								{
									limit = dtInputOff.AddSeconds(connectorOffTimeMin.Value.Value);
									flag = now > limit;
									if (flag)
									{
										dtRunStart = now;
										dtInputOff = DateTime.MinValue;
										dtInputOnStart = DateTime.MinValue;
										flag2 = false;
										isInputOn = false;
										value = connectorOnTimeMax.Value;
										if (value.HasValue)
										{
											value = connectorOnTimeMax.Value;
											when = now.AddSeconds(value.Value);
											if (refineToEighthMS(when.Ticks, out var offset10, "6"))
											{
												incTicksByOffset = offset10;
												if (port.Trace)
												{
													stringBuilder.Append(",off_set:");
													stringBuilder.Append(incTicksByOffset);
													stringBuilder.Append(" timer:");
													stringBuilder.Append(timer.StartMS);
												}
												dtInputOn = new DateTime(now.Ticks - incTicksByOffset);
											}
											else
											{
												dtInputOn = now;
											}
										}
										else
										{
											dtInputOn = now;
										}
									}
									else if (refineToEighthMS(limit.Ticks, out var offset11, "7") && port.Trace)
									{
										stringBuilder.Append(",off_max:");
										stringBuilder.Append(" timer:");
										stringBuilder.Append(timer.StartMS);
									}
								}
								else
								{
									flag = true;
									flag2 = false;
									dtRunStart = now;
									dtInputOff = DateTime.MinValue;
									dtInputOnStart = DateTime.MinValue;
									isInputOn = false;
									value = connectorOnTimeMax.Value;
									if (value.HasValue)
									{
										value = connectorOnTimeMax.Value;
										when = now.AddSeconds(value.Value);
										if (refineToEighthMS(when.Ticks, out var offset12, "8"))
										{
											incTicksByOffset = offset12;
											if (port.Trace)
											{
												stringBuilder.Append(",off_Set:");
												stringBuilder.Append(incTicksByOffset);
												stringBuilder.Append(" timer:");
												stringBuilder.Append(timer.StartMS);
											}
											dtInputOn = new DateTime(now.Ticks - incTicksByOffset);
										}
										else
										{
											dtInputOn = now;
										}
									}
									else
									{
										dtInputOn = now;
									}
								}
							}
						}
					}
					else
					{
						// No pending edge: the open phase is held until its max time, counting the
						// snap offset. When the on phase exceeds OnTimeMax, it ends, its segment
						// is added to the run time, and an off phase with an OffTimeMax deadline
						// begins. When the off phase exceeds OffTimeMax, an on phase begins.
						double num2 = incTicksByOffset / 1E+07;
						if (port.Trace)
						{
							stringBuilder.Append(",computation:");
							stringBuilder.Append(flag);
							stringBuilder.Append(',');
							stringBuilder.Append(flag2);
							stringBuilder.Append(",incSecondsByOffset:");
							stringBuilder.Append(num2);
						}
						if (flag)
						{
							if (connectorOnTimeMax.Value.HasValue)
							{
								// Example: OnTimeMax 2.0, 1.98 s elapsed and 0.03 s offset gives
								// 2.01. That is more than 2.0, so the on phase ends now instead of
								// waiting for another timer.
								flag = num + num2 <= connectorOnTimeMax.Value.Value;
								if (flag)
								{
									when = dtInputOn.AddSeconds(connectorOnTimeMax.Value.Value);
									if (refineToEighthMS(when.Ticks, out var offset13, "11") && port.Trace)
									{
										stringBuilder.Append(",on_wait:");
										stringBuilder.Append(" timer:");
										stringBuilder.Append(timer.StartMS);
									}
								}
								else
								{
									flag2 = true;
									value = connectorOffTimeMax.Value;
									if (value.HasValue)
									{
										value = connectorOffTimeMax.Value;
										when = now.AddSeconds(value.Value);
										if (refineToEighthMS(when.Ticks, out var offset14, "12"))
										{
											incTicksByOffset = offset14;
											if (port.Trace)
											{
												stringBuilder.Append(",on_off:");
												stringBuilder.Append(incTicksByOffset);
												stringBuilder.Append(" timer:");
												stringBuilder.Append(timer.StartMS);
											}
											dtInputOff = new DateTime(now.Ticks - incTicksByOffset);
										}
										else
										{
											dtInputOff = now;
										}
									}
									else
									{
										dtInputOff = now;
									}
									incDurationByToEnQueue(now);
									dtInputOn = DateTime.MinValue;
									dtRunStart = DateTime.MinValue;
								}
							}
						}
						else if (flag2 && connectorOffTimeMax.Value.HasValue)
						{
							double num3 = TimeSpanExt.GetTotalSeconds(now.Subtract(dtInputOff));
							if (port.Trace)
							{
								stringBuilder.Append(",off_On_");
								stringBuilder.Append(num3);
							}
							flag2 = num3 + num2 <= connectorOffTimeMax.Value.Value;
							if (flag2)
							{
								when = dtInputOff.AddSeconds(connectorOffTimeMax.Value.Value);
								if (refineToEighthMS(when.Ticks, out var offset15, "13") && port.Trace)
								{
									stringBuilder.Append(",off_wait:");
									stringBuilder.Append(" timer:");
									stringBuilder.Append(timer.StartMS);
								}
							}
							else
							{
								flag = true;
								dtRunStart = now;
								value = connectorOnTimeMax.Value;
								if (value.HasValue)
								{
									value = connectorOnTimeMax.Value;
									when = now.AddSeconds(value.Value);
									if (refineToEighthMS(when.Ticks, out var offset16, "14"))
									{
										incTicksByOffset = offset16;
										if (port.Trace)
										{
											stringBuilder.Append(",off_off:");
											stringBuilder.Append(incTicksByOffset);
											stringBuilder.Append(" timer:");
											stringBuilder.Append(timer.StartMS);
										}
										dtInputOn = new DateTime(now.Ticks - incTicksByOffset);
									}
									else
									{
										dtInputOn = now;
									}
								}
								else
								{
									dtInputOn = now;
								}
								dtInputOff = DateTime.MinValue;
							}
						}
					}
					// The grid reference is set only at the start of a timer chain and stays fixed
					// while timers keep running. Once no timer is running it is cleared, so the
					// next chain takes a fresh reference.
					if (timer.IsRunning && offsetMS == 0L)
					{
						offsetMS = now.Ticks - incTicksByOffset;
						if (port.Trace)
						{
							stringBuilder.Append(",offsetMS:" + incTicksByOffset);
						}
					}
					else if (!timer.IsRunning)
					{
						offsetMS = 0L;
						if (port.Trace)
						{
							stringBuilder.Append(",offsetMS=0");
						}
					}
					// If neither flag is set, Current keeps its previous value. The off check
					// comes second, so Min wins if both are set.
					if (flag)
					{
						if (Current.ValueType == PortConnectorValueTypes.Boolean)
						{
							Current.Value = (DoubleN)Current.Max;
						}
						else
						{
							Current.Value = (DoubleN)dOnValue;
						}
					}
					if (flag2)
					{
						Current.Value = (DoubleN)Current.Min;
					}
				}
				else if (!port.FunctionBlock.Schema.IsStarting)
				{
					// Outside a running schema no timing is applied. An after-run or delayed-on
					// time greater than 0 holds the output unchanged instead.
					if (isInputoff)
					{
						value = connectorAfterRunTime.Value;
						if (!value.HasValueGT0)
						{
							Current.Value = (DoubleN)Current.Min;
						}
					}
					else
					{
						value = connectorDelayedOnTime.Value;
						if (!value.HasValueGT0)
						{
							if (Current.ValueType == PortConnectorValueTypes.Boolean)
							{
								Current.Value = (DoubleN)Current.Max;
							}
							else
							{
								PortConnector portConnector = Current;
								value = Input.Value;
								portConnector.Value = (DoubleN)value.Value;
							}
						}
					}
				}
				if (port.Trace)
				{
					MsgMfc.SendTraceMessage(port, "TimerBase.compEnd: Result:" + Current.Value + "\tisOff:" + !isInputoff + "\t" + stringBuilder.ToString());
				}
			}
			catch (Exception ex)
			{
				MsgMfc.SendExceptionMessage(port, "TimerBase.compEnd ", ex);
			}
			finally
			{
				port.PortMonitorExit();
			}
		}

		/// <summary>
		/// For the listed serialize versions, the DelayedStart connector is removed. For every
		/// other version it is created if needed and added only when no connector with ConID 22 is
		/// already listed, which prevents duplicates.
		/// </summary>
		public void SetSerializeCompatiblity(SerializeVersion version)
		{
			switch (version)
			{
			case SerializeVersion.V425:
			case SerializeVersion.V429:
			case SerializeVersion.V431:
			case SerializeVersion.V433:
			case SerializeVersion.V441:
			case SerializeVersion.V450:
			case SerializeVersion.V455:
			case SerializeVersion.V461:
			case SerializeVersion.V465:
			case SerializeVersion.V473:
			case SerializeVersion.V477:
			case SerializeVersion.V483:
			case SerializeVersion.V490:
				port.RemoveNewFeatureConnector(ref connectorDelayedStart);
				break;
			default:
				CheckDelayedStartConnector();
				if (port.ConnectorList.FindConnectorByConID(22) == null)
				{
					port.ConnectorList.Add(connectorDelayedStart);
				}
				break;
			}
		}
	}
}
