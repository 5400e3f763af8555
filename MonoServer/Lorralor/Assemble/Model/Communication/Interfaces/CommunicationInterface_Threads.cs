/*
 * Runs the polling lifecycle of one interface. Initialize collects the bound ports once per run.
 * Start creates up to two named background threads: a normal one paced by _inputCommand and a fast
 * one paced by _fastInputCommand, each only when its command exists and it has ports to poll.
 * Every loop cycle takes _lock, records its start tick and arms a one-shot 40 s watchdog, and
 * disarms the watchdog after the command. The watchdog callbacks log each time they fire; when one
 * cycle has run for more than 160 s they interrupt the stuck thread, or start a new one if it has
 * died. Stop clears _isRunning and interrupts the threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;

namespace Lorralor.Assemble.Model.Communication.Interfaces
{
	public partial class CommunicationInterface
	{
        /// <summary>
        /// Collects ports only on the first call after construction or Stop; later calls keep the
        /// list. With no schema, AddPorts' caller-level access throws to the caller.
        /// </summary>
        public void Initialize()
        {
            if (Ports == null)
            {
                Ports = new List<BasicPortBaseMfc>();
            }

            if (!_instanceIsInitializedByStart)
            {
                Ports.Clear();
                _instanceIsInitializedByStart = true;
                AddPorts(this.Schema.FunctionBlock);
            }
        }

        /// <summary>
        /// Needs Type to have been set, because the timed commands come from the Type setter. A
        /// thread is only created while its field is null, so a second Start does not start
        /// duplicates.
        /// </summary>
        public void Start()
        {
            try
            {
                MonitorExt.Enter2(_lock, Schema);
                try
                {
                    _isRunning = true;
                    // 600,000,000 ticks is 60 s, so the first output check comes no sooner than
                    // one minute after Start.
                    _nextResetTimer = DateTime.UtcNow.Ticks + 600000000;
                    if (_inputThread == null)
                    {
                        if (_inputCommand != null)
                        {
                            // The normal thread is started for output ports too, because
                            // ExecuteInputsComplex also checks outputs.
                            if (InputPorts.Count > 0 || OutputPorts.Count > 0)
                            {
                                _inputThread = new Thread(StartInputCommandThread);
                                _inputThread.Name = _inputCommand.Name;
                                _inputThread.Start();
                            }
                        }
                    }

                    if (_fastInputThread == null)
                    {
                        if (_fastInputCommand != null)
                        {
                            if (FastInputPorts.Count > 0)
                            {
                                _fastInputThread = new Thread(StartFastInputCommandThread);
                                _fastInputThread.Name = _fastInputCommand.Name;
                                _fastInputThread.Start();
                            }
                        }
                    }
                }
                finally
                {
                    MonitorExt.Exit2(_lock, Schema);
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(_schema, "Fehler beim starten des Kommunikations-Interface: " + this.ID + " - " + this.Name, ex);
            }
        }

        /// <summary>
        /// Interrupt raises ThreadInterruptedException in a thread that is sleeping, waiting or
        /// joining. Join is skipped when the thread is already in WaitSleepJoin, so Stop may return
        /// before that thread has finished; the thread leaves on its own once it sees _isRunning is
        /// false.
        /// </summary>
        public void Stop()
        {
            try
            {
                MonitorExt.Enter2(_lock, Schema);
                try
                {
                    _isRunning = false;
                    _instanceIsInitializedByStart = false;
                    if (_fastInputThread != null)
                    {
                        if (_fastInputThread.IsAlive)
                        {
                            _fastInputThread.Interrupt();
                            if (_fastInputThread.ThreadState != ThreadState.WaitSleepJoin)
                            {
                                _fastInputThread.Join();
                            }
                        }

                        _fastInputThread = null;
                    }

                    if (_inputThread != null)
                    {
                        if (_inputThread.IsAlive)
                        {
                            _inputThread.Interrupt();
                            if (_inputThread.ThreadState != ThreadState.WaitSleepJoin)
                            {
                                _inputThread.Join();
                            }
                        }

                        _inputThread = null;
                    }
                }
                finally
                {
                    MonitorExt.Exit2(_lock, Schema);
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(_schema, "Fehler beim stoppen des Kommunikations-Interface: " + this.ID + " - " + this.Name, ex);
            }
        }

        /// <summary>
        /// Waits DelayMS, then sleeps again for the millisecond part of the current second; for
        /// example, at x.730 s it sleeps another 730 ms. An interrupt during this start-up phase
        /// ends the thread only if Stop has already run, and otherwise polling starts at once.
        /// </summary>
        private void StartInputCommandThread()
        {
            try
            {
                try
                {
                    Thread.Sleep(_inputCommand.DelayMS);
                    int delay = (int)((DateTime.UtcNow.Ticks % 10000000) / 10000);
                    if (delay > 0)
                    {
                        Thread.Sleep(delay);
                    }

                    if (_schema.CommandQueue.Trace)
                    {
                        MsgMfc.SendTraceMessage(this, _inputCommand.Name + " (StartTimer)");
                    }
                }
                catch (ThreadInterruptedException)
                {
                    if (!_isRunning)
                    {
                        return;
                    }
                }

                while (_isRunning)
                {
                    try
                    {
                        // While the schema is not running, the loop waits one RepeatMS without
                        // taking the lock or arming the watchdog.
                        if (!CanRunThreadCommand())
                        {
                            Thread.Sleep(_inputCommand.RepeatMS);
                            continue;
                        }

                        // The tick stamp is taken only after the lock is acquired, so time spent
                        // waiting for Start or Stop does not count toward the watchdog's 160 s.
                        MonitorExt.Enter2(_lock, Schema);
                        _commandExecTime = DateTime.UtcNow.Ticks;
                        _hartBeatTimer.Change(40000, -1);

                        try
                        {
                            try
                            {
                                ResultInfo result = _inputCommand.Command.Invoke(_inputCommand.Argument);
                                if (!result.CanContinue)
                                {
                                    MsgMfc.SendResult(_schema, result);
                                }
                            }
                            catch (ThreadInterruptedException)
                            {
                                if (!_isRunning)
                                {
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                LogMfc.DebugExc("Fehler im Hauptloop", ex);
                            }
                        }
                        finally
                        {
                            _hartBeatTimer.Change(-1, -1);
                            MonitorExt.Exit2(_lock, Schema);
                        }

                        // Example with RepeatMS 1000: a 400 ms cycle sleeps 603 ms. A 2500 ms
                        // cycle overruns by 1500 ms, increments _overload, is traced when tracing
                        // is on because 1500 > 1000, and then sleeps only 3 ms.
                        int elapsed = (int)((DateTime.UtcNow.Ticks - _commandExecTime) / 10000);
                        if (elapsed > _inputCommand.RepeatMS)
                        {
                            int delta = elapsed - _inputCommand.RepeatMS;
                            _overload++;
                            if (_schema.CommandQueue.Trace)
                            {
                                if (delta > _inputCommand.RepeatMS) //Ignore minimal overload
                                {
                                    MsgMfc.SendTraceMessage(_schema, DateTime.Now.ToString() + " - " + DetailName + " Polling-Overload: " + _overload + ": (" + delta + "ms)");
                                }
                            }
                            Thread.Sleep(3);
                        }
                        else
                        {
                            _overload = 0;
                            Thread.Sleep(_inputCommand.RepeatMS - elapsed + 3);
                        }
                    }
                    catch (ThreadInterruptedException)
                    {
                        if (!_isRunning)
                        {
                            return;
                        }

                        continue;
                    }
                    catch (Exception ex)
                    {
                        MsgMfc.SendExceptionMessage(_schema, "Fehler im Kommunikations-Interface: " + this.ID + " - " + this.Name, ex);
                    }
                }

                if (_schema.CommandQueue.Trace)
                {
                    MsgMfc.SendTraceMessage(this, _inputCommand.Name + " (InputThread-Stop)");
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(_schema, "Fehler im Kommunikations-Thread: " + this.ID + " - " + this.Name, ex);
            }
        }

        /// <summary>
        /// Runs on a timer thread 40 s after a cycle started, if the loop has not disarmed the
        /// timer yet. The finally re-arms it every 40 s, so a hung cycle is logged at each shot.
        /// Once more than 160,000 ms (160 s) have passed, the stamp is reset, which delays the next
        /// action by another 160 s. The thread is interrupted if it is alive; if it is dead a
        /// replacement is started, and that replacement gets no Name.
        /// </summary>
        private void CheckInputResult(object state)
        {
            try
            {
                int delta = (int)((DateTime.UtcNow.Ticks - _commandExecTime) / 10000);
                MsgMfc.SendTraceMessage(this, _inputCommand.Name + " HartBeat: " + delta + "ms (InputThread)");
                if (delta > 160000)
                {
                    _commandExecTime = DateTime.UtcNow.Ticks;
                    try
                    {
                        if (_inputThread.IsAlive)
                        {
                            MsgMfc.SendErrorMessage(this, "KI-Thread ist geblockt", _inputCommand.Name + " HartBeat: " + delta + "ms (InputThread)", false);
                            _inputThread.Interrupt();
                        }
                        else
                        {
                            MsgMfc.SendErrorMessage(this, "KI-Thread ist geblockt", _inputCommand.Name + " HartBeat: " + delta + "ms (InputThread)", false);
                            _inputThread = new Thread(StartInputCommandThread);
                            _inputThread.Start();
                        }
                    }
                    catch (Exception ex)
                    {
                        MsgMfc.SendExceptionMessage(_schema, "Fehler im Kommunikations-Interface: " + this.ID + " - " + this.Name, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(_schema, "Fehler im Kommunikations-Interface: " + this.ID + " - " + this.Name, ex);
            }
            finally
            {
                _hartBeatTimer.Change(40000, -1);
            }
        }

        /// <summary>
        /// Mirrors the normal loop with three differences: there is no second-aligned start delay,
        /// it always sleeps a fixed RepeatMS after each cycle without counting overloads, and its
        /// start and stop traces are sent whether or not command tracing is on. Command exceptions
        /// are reported as exception messages instead of being written to the debug log.
        /// </summary>
        private void StartFastInputCommandThread()
        {
            try
            {
                try
                {
                    Thread.Sleep(_fastInputCommand.DelayMS);
                    MsgMfc.SendTraceMessage(this, _fastInputCommand.Name + " (StartTimer)");
                }
                catch (ThreadInterruptedException)
                {
                    if (!_isRunning)
                    {
                        return;
                    }
                }

                while (_isRunning)
                {
                    try
                    {
                        if (!CanRunThreadCommand())
                        {
                            Thread.Sleep(_fastInputCommand.RepeatMS);
                            continue;
                        }

                        MonitorExt.Enter2(_lock, Schema);
                        _commandFastExecTime = DateTime.UtcNow.Ticks;
                        _hartBeatTimerFast.Change(40000, -1);
                        try
                        {
                            try
                            {
                                ResultInfo result = _fastInputCommand.Command.Invoke(_fastInputCommand.Argument);
                                if (!result.CanContinue)
                                {
                                    MsgMfc.SendResult(_schema, result);
                                }
                            }
                            catch (ThreadInterruptedException)
                            {
                                if (!_isRunning)
                                {
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                MsgMfc.SendExceptionMessage(_schema, "Fehler im Kommunikations-Interface: " + this.ID + " - " + this.Name, ex);
                            }
                        }
                        finally
                        {
                            _hartBeatTimerFast.Change(-1, -1);
                            MonitorExt.Exit2(_lock, Schema);
                        }

                        Thread.Sleep(_fastInputCommand.RepeatMS);
                    }
                    catch (ThreadInterruptedException)
                    {
                        if (!_isRunning)
                        {
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        MsgMfc.SendExceptionMessage(_schema, "Fehler im Kommunikations-Interface: " + this.ID + " - " + this.Name, ex);
                    }
                }

                MsgMfc.SendTraceMessage(this, _fastInputCommand.Name + " (InputThread-Stop)");
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(_schema, "Fehler im Kommunikations-Interface: " + this.ID + " - " + this.Name, ex);
            }
        }

        /// <summary>
        /// Same watchdog as CheckInputResult, with the same 40 s shots and 160 s limit, applied to
        /// _fastInputThread and _commandFastExecTime.
        /// </summary>
        private void CheckInputResultFast(object state)
        {
            try
            {
                int delta = (int)((DateTime.UtcNow.Ticks - _commandFastExecTime) / 10000);
                MsgMfc.SendTraceMessage(this, _fastInputCommand.Name + " HartBeat: " + delta + "ms (FInputThread)");
                if (delta > 160000)
                {
                    try
                    {
                        _commandFastExecTime = DateTime.UtcNow.Ticks;
                        if (_fastInputThread.IsAlive)
                        {
                            MsgMfc.SendErrorMessage(this, "Schneller KI-Thread ist geblockt", _fastInputCommand.Name + " HartBeat: " + delta + "ms (FInputThread)", false);
                            _fastInputThread.Interrupt();
                        }
                        else
                        {
                            MsgMfc.SendErrorMessage(this, "Schneller KI-Thread ist geblockt", _fastInputCommand.Name + " HartBeat: " + delta + "ms (FInputThread)", false);
                            _fastInputThread = new Thread(StartFastInputCommandThread);
                            _fastInputThread.Start();
                        }
                    }
                    catch (Exception ex)
                    {
                        MsgMfc.SendExceptionMessage(_schema, "Fehler im Kommunikations-Interface: " + this.ID + " - " + this.Name, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                MsgMfc.SendExceptionMessage(_schema, "Fehler im Kommunikations-Interface: " + this.ID + " - " + this.Name, ex);
            }
            finally
            {
                _hartBeatTimerFast.Change(40000, -1);
            }
        }
	}
}
