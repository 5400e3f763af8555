/*
 * Keeps a time-ordered array of TimedCommandItem entries and runs each one on the thread pool when
 * its start ticks fall due, driven by one dedicated scheduler thread. The enqueue paths set an
 * item's start ticks, clamped to no earlier than now plus the minimum wait, and insert or
 * reposition it by shifting neighbours so slot 0 is always the earliest. They then recompute the
 * wait time and signal the event. The thread either polls ExecuteTasks while the head item is due
 * within the minimum wait, or blocks on the event up to the computed wait. Selection and
 * rescheduling happen under the data lock, while the commands themselves run outside it. Start
 * must run before anything executes, and Stop empties the queue.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Communication
{
    public class TimedCommandQueue : IDisposable
    {
        /// <summary>
        /// When true, nearly every step sends a trace message, and ThreadIsWorking logs the array
        /// length on every call.
        /// </summary>
        public Boolean Trace = false;
        /// <summary>
        /// Slots 0 to _iCount-1 hold the queued items sorted ascending by StartTicks; later slots
        /// are spare capacity, which grows in steps of hc_queuemax.
        /// </summary>
        protected TimedCommandItem[] _commandItems;
        /// <summary>
        /// Auto-reset, so each Set releases one wait of the scheduler loop and then resets by
        /// itself.
        /// </summary>
        private AutoResetEvent _waitHandle = new AutoResetEvent(false);
        /// <summary>
        /// Guards _commandItems and _iCount; taken by the enqueue, cancel, delay and execute paths.
        /// </summary>
        private TraceLockObject _dataLock;
        /// <summary>
        /// Guards thread start, stop and wake-up; Stop takes _dataLock while holding this one.
        /// </summary>
        private TraceLockObject _managementLock;
        /// <summary>
        /// Number of occupied leading slots in _commandItems.
        /// </summary>
        protected Int32 _iCount;
        /// <summary>
        /// Single-element array so WaitHandle.WaitAny can be used with a timeout; WaitAny returns 0
        /// when signalled and WaitHandle.WaitTimeout otherwise.
        /// </summary>
        private WaitHandle[] _waitHandleArray;
        protected SchemaMfc _schema;
        protected String _QueueName;
        /// <summary>
        /// True while the scheduling loop should run; Start sets it, Stop and Dispose clear it,
        /// and IsRunning returns it.
        /// </summary>
        private Boolean _taskSchedulingRunning = false;
        /// <summary>
        /// Set by WakeUpThread and cleared by RestTimerToThread; while true ExecuteTasks returns
        /// without running or rescheduling anything.
        /// </summary>
        private Boolean _interruptTaskSchedulingIntern = false;
        private Thread _taskThread;
        /// <summary>
        /// Milliseconds until the head item is due, capped at 10000 and negative when it is
        /// overdue; written by UpdateCountForCheckMS and read by the scheduler loop.
        /// </summary>
        private Int32 _waitMS = 0;
        /// <summary>
        /// Lead time in milliseconds: items starting within this window are treated as due, and no
        /// item is scheduled earlier than now plus this value.
        /// </summary>
        private Int32 _minWaitMS;
        /// <summary>
        /// UTC time at which the polling loop was entered, null while the loop is idle; only
        /// reported by ToString.
        /// </summary>
        private DateTime? _scheduleStarted = null;
        /// <summary>
        /// Array length last written to the debug log by ThreadIsWorking.
        /// </summary>
        private Int32 _highLoopCount = 0;
        /// <summary>
        /// The thread is created here but only started by Start; until then the wait is 10 s and
        /// the capacity is hc_queuemax (1000) slots.
        /// </summary>
        public TimedCommandQueue(SchemaMfc schema, String queueName, Int32 minMS)
        {
            _dataLock = new TraceLockObject(queueName + " TimedCommandQueue _dataLock");
            _managementLock = new TraceLockObject(queueName + " TimedCommandQueue ManagementLock ");
            _QueueName = "TimedCommandQueue:" + queueName;
            _schema = schema;
            _minWaitMS = minMS;
            _waitMS = 10000;
            _taskThread = new Thread(this.ScheduleTaskThread);
            _waitHandleArray = new WaitHandle[] { _waitHandle };
            _commandItems = new TimedCommandItem[hc_queuemax];
        }

        /// <summary>
        /// Gibt an, ob der Scheduling-Loop aktiv ist.
        /// </summary>
        public Boolean IsRunning { get { return _taskSchedulingRunning; } }

        /// <summary>
        /// Only the message prefix changes; the lock names keep the name given to the constructor.
        /// </summary>
        public void SetName(String name)
        {
            _QueueName = "TimedCommandQueue:" + name;
        }

        /// <summary>
        /// Health check: an empty queue counts as working, while a stopped or aborted thread, or a
        /// head item overdue by more than 40 s, returns false with the ToString dump in info.
        /// </summary>
        public Boolean ThreadIsWorking(out String info)
        {
            using (_managementLock.TakeLock(_schema))
            {
                info = String.Empty;
                if (_commandItems.Length < 1 || _commandItems[0] == null || _iCount < 1) { return true; }

                if (_taskThread.ThreadState == ThreadState.Stopped || _taskThread.ThreadState == ThreadState.Aborted)
                {
                    info = ToString();
                    return false;
                }
                // Threshold 40 s before now; a head item whose start lies before it has waited too
                // long. Example: now 12:00:50 gives threshold 12:00:10, so a head at 12:00:05
                // fails the check.
                Int64 ticks = DateTime.Now.Ticks - TimeSpan.FromSeconds(40).Ticks;

                if (_commandItems[0].StartTicks < ticks)
                {
                    info = ToString();
                    MsgMfc.SendMessage(_schema, SystemMessageId.ValueOutOfRange, new DateTime(ticks).ToString() + " < " + new DateTime(_commandItems[0].StartTicks).ToString(), _QueueName + " " + info);
                    return false;
                }
                // Logs only when the length has moved more than hc_queuemax away from the last
                // logged value. Example: last logged 0 and length 1000 does not log (1000 is not >
                // 1000), but length 2000 logs and records 2000.
                if (Trace || (_commandItems.Length > _highLoopCount + hc_queuemax) || (_commandItems.Length < _highLoopCount - hc_queuemax))
                {
                    LogMfc.Debug(_QueueName + " CommandItems:" + _commandItems.Length.ToString());
                    _highLoopCount = _commandItems.Length;
                }

                return true;
            }
        }

        /// <summary>
        /// Body of the scheduler thread; it runs until _taskSchedulingRunning is cleared and is
        /// replaced by a new Thread whenever CheckThread runs.
        /// </summary>
        private void ScheduleTaskThread()
        {
            MsgMfc.SendMessage(_schema, SystemMessageId.Started, _QueueName + " Start Loop");

            // Floor for the WaitAny timeout, at least 6 ms, so a zero or negative _waitMS never
            // becomes an immediate or infinite wait.
            Int32 minwait = Math.Max(_minWaitMS, 6);
            while (_taskSchedulingRunning)
            {
                if (Trace) { MsgMfc.SendTraceMessage(_schema, _QueueName + " Checkt auf Scheduler " + _waitMS.ToString()); }
                try
                {
                    // A head item due within the minimum wait switches the loop into polling mode.
                    if (_waitMS < _minWaitMS)
                    {
                        _scheduleStarted = DateTime.UtcNow;
                    }
                    // ExecuteTasks recomputes _waitMS in its finally block, which is what
                    // eventually ends this loop: an empty queue gives 10000, and a head farther
                    // away than _minWaitMS also ends it.
                    while (_waitMS < _minWaitMS)
                    {
                        ExecuteTasks();

                        // Sleeps one minimum-wait period between polls while items are still due;
                        // with _minWaitMS of 0 there is no sleep.
                        if (_waitMS < _minWaitMS && _minWaitMS > 0)
                        {
                            Thread.Sleep(_minWaitMS);
                        }
                    }
                    if (_scheduleStarted != null)
                    {
                        _scheduleStarted = null;
                    }
                    // A timeout means the head item is due, so tasks run; a signal (return 0) only
                    // loops back, so the _waitMS recomputed by the signalling caller is re-read.
                    if (WaitHandle.WaitAny(_waitHandleArray, Math.Max(_waitMS, minwait)) != 0)
                    {
                        ExecuteTasks();
                    }
                }
                catch (ThreadInterruptedException exc)
                {
                    MsgMfc.SendExceptionMessage(_schema, "ScheduleTaskThread=>ThreadInterruption" + _QueueName, exc);
                    // An interrupt ends the thread only when scheduling has been switched off;
                    // otherwise the loop carries on.
                    if (!_taskSchedulingRunning)
                    {
                        return;
                    }
                }
                catch (Exception exc)
                {
                    MsgMfc.SendExceptionMessage(_schema, "ScheduleTaskThread=>Exception" + _QueueName, exc);
                }
            }
            MsgMfc.SendMessage(_schema, SystemMessageId.Stopped, _QueueName + " Stop Loop");
        }
        /// <summary>
        /// Startet den Scheduling-Loop
        /// </summary>
        public void Start()
        {
            // Unlocked pre-check, repeated under the lock, so concurrent Start calls start the
            // thread only once.
            if (_taskSchedulingRunning) { return; }
            using (_managementLock.TakeLock(_schema))
            {
                try
                {
                    if (_taskSchedulingRunning) { return; }
                    _taskSchedulingRunning = true;
                    if (Trace) { MsgMfc.SendMessage(_schema, SystemMessageId.Started, _QueueName); }
                    // Computes the first wait before the thread reads _waitMS.
                    UpdateCountForCheckMS();
                    // A Thread object cannot be started twice, so after an earlier run CheckThread
                    // creates a fresh thread instead.
                    if (_taskThread.ThreadState == ThreadState.Unstarted)
                    {
                        _taskThread.Start();
                    }
                    else
                    {
                        CheckThread();
                    }
                }
                catch (Exception exc)
                {
                    MsgMfc.SendExceptionMessage(_schema, "ScheduleTaskStart=>" + _QueueName, exc);
                }
            }
        }

        /// <summary>
        /// Abschalten des Scheduling-Loop
        /// </summary>
        public void Stop()
        {
            if (!_taskSchedulingRunning) { return; }
            using (_managementLock.TakeLock(_schema))
            {
                try
                {
                    if (!_taskSchedulingRunning) { return; }
                    // Clearing the flag first makes ExecuteTasks return early and the loop exit
                    // after it wakes.
                    _taskSchedulingRunning = false;
                    if (Trace) { MsgMfc.SendMessage(_schema, SystemMessageId.Stopped, _QueueName); }
                    // Removes every item from the head, clearing each InQueue flag, so items can
                    // be enqueued again later.
                    using (_dataLock.TakeLock(_schema)) { while (_iCount > 0) { DequeueInIndex(0); } }
                    // Wakes a thread blocked in WaitAny so it sees the cleared flag.
                    _waitHandle.Set();
                    if (_taskThread.IsAlive)
                    {
                        // The join happens only when the thread is not in WaitSleepJoin at this
                        // moment.
                        if (_taskThread.ThreadState != ThreadState.WaitSleepJoin)
                        {
                            _taskThread.Join();
                        }
                    }
                }
                catch (Exception exc)
                {
                    MsgMfc.SendExceptionMessage(_schema, "ScheduleTaskStop=>" + _QueueName, exc);
                }
            }
        }
        /// <summary>
        /// Sets the interrupt flag, so ExecuteTasks stops running anything, and signals the loop;
        /// RestTimerToThread reverses it.
        /// </summary>
        internal void WakeUpThread()
        {
            using (_managementLock.TakeLock(_schema))
            {
                try
                {
                    _interruptTaskSchedulingIntern = true;
                    _waitHandle.Set();
                }
                catch (Exception exc)
                {
                    MsgMfc.SendExceptionMessage(_schema, "ScheduleTaskWakeUp=>" + _QueueName, exc);
                }
            }
        }
        /// <summary>
        /// Clears the interrupt flag and signals the loop with a freshly computed wait, so due
        /// items run again.
        /// </summary>
        internal void RestTimerToThread()
        {
            using (_managementLock.TakeLock(_schema))
            {
                try
                {
                    _interruptTaskSchedulingIntern = false;
                    CheckScheduleInner();
                }
                catch (Exception exc)
                {
                    MsgMfc.SendExceptionMessage(_schema, "ScheduleTaskRestTimer=>" + _QueueName, exc);
                }
            }
        }
        /// <summary>
        /// Prüft, ob der Scheduling-Loop noch aktiv ist.
        /// Andernfalls wird dieser neu gestartet.
        /// </summary>
        public void CheckIfThreadIsAlive()
        {
            // Does nothing unless Start has been called and Stop has not.
            if (!_taskSchedulingRunning) { return; }
            using (_managementLock.TakeLock(_schema))
            {
                try
                {
                    // A living thread is only nudged with a recomputed wait; a dead one is
                    // replaced through CheckThread.
                    if (_taskThread.IsAlive && _taskThread.ThreadState != ThreadState.Stopped && _taskThread.ThreadState != ThreadState.Aborted)
                    {
                        MsgMfc.SendMessage(_schema, SystemMessageId.Started, _QueueName + " restarted");
                        CheckScheduleInner();
                    }
                    else
                    {
                        CheckThread();
                    }
                }
                catch (Exception exc)
                {
                    MsgMfc.SendExceptionMessage(_schema, "ScheduleTaskCheckThead(restart?)=>" + _QueueName, exc);
                }
            }
        }

        /// <summary>
        /// Startet den Task-Scheduling Thread neu
        /// </summary>
        private void CheckThread()
        {
            try
            {
                UpdateCountForCheckMS();
                _taskThread = new Thread(this.ScheduleTaskThread);
                _taskThread.Start();
            }
            catch (Exception exc)
            {
                MsgMfc.SendExceptionMessage(_schema, "ScheduleTaskCheckThead=>" + _QueueName, exc);
            }
        }
        /// <summary>
        /// Shifts every queued start by the same DelayTicks, so the sort order is kept without
        /// moving entries. Example: TimeSpan.FromSeconds(5).Ticks moves all items 50,000,000 ticks
        /// later; a negative value moves them earlier.
        /// </summary>
        internal void DelayedTaskStart(Int64 DelayTicks)
        {
            using (_dataLock.TakeLock(_schema))
            {
                try
                {
                    for (Int32 index = 0; index < _iCount; index++)
                    {
                        if (_commandItems[index] != null)
                        {
                            _commandItems[index].SetStartTicksIntern(_commandItems[index].StartTicks + DelayTicks);
                        }
                    }
                    CheckScheduleInner();
                }
                catch (Exception exc)
                {
                    MsgMfc.SendExceptionMessage(_schema, "DelayedTaskStart=>" + _QueueName, exc);
                }
            }
        }

        /// <summary>
        /// Fügt einen Task mit seiner Verzögerung ein
        /// </summary>
        /// <param name="item">Der Task, not Null expected</param>
        public void EnqueueWithDelay(TimedCommandItem item)
        {
            try
            {
                if (!item.InQueue)
                {
                    EnqueueTicks(item, DateTime.Now.Ticks + item.DelayTicks);
                }
            }
            catch (Exception exc)
            {
                MsgMfc.SendExceptionMessage(_schema, "EnqueueWithDelay=>" + _QueueName, exc);
            }
        }
        /// <summary>
        /// Fügt einen Task zum angegebenen Zeitpunkt ein
        /// </summary>
        /// <param name="item">Der Task, not Null expected</param>
        public void EnqueueTicks(TimedCommandItem item, Int64 ticks)
        {
            try
            {
                if (_schema == null) { return; }
                if ((!_schema.IsRunning) && (!_schema.IsStarting))
                {
                    if (Trace) { MsgMfc.SendTraceMessage(_schema, _QueueName + " !IsRunning ! " + item.ToString()); }
                    return;
                }
                using (_dataLock.TakeLock(_schema))
                {
                    try
                    {
                        // Earliest allowed start. Example: _minWaitMS 50 gives now + 500,000
                        // ticks, so a request for now + 10 ms is moved to now + 50 ms.
                        Int64 limit = DateTime.Now.Ticks + (_minWaitMS * TimeSpan.TicksPerMillisecond);
                        if (ticks < limit)
                        {
                            // Clamping is traced silently unless tracing is on or the requested
                            // time lies more than one minute in the past.
                            if (Trace || item.Trace || ticks < limit - TimeSpan.FromMinutes(1).Ticks)
                            {
                                MsgMfc.SendTraceMessage(_schema, _QueueName + " zu klein korrigiert " + item.ToString());
                            }
                            item.SetStartTicksIntern(limit);
                        }
                        else
                        {
                            item.SetStartTicksIntern(ticks);
                        }

                        // InQueue decides between moving the existing entry, which keeps the
                        // count, and inserting a new slot.
                        if (item.InQueue)
                        {
                            EnqueueInQueue(item);
                        }
                        else
                        {
                            EnqueueNewItem(item);
                        }
                        CheckScheduleInner();
                    }
                    catch (Exception exc)
                    {
                        MsgMfc.SendExceptionMessage(_schema, "Enqueue=>" + _QueueName, exc);
                    }
                }
            }
            catch (Exception exc)
            {
                MsgMfc.SendExceptionMessage(_schema, "Enqueue=>" + _QueueName, exc);
            }
        }

        /// <summary>
        /// Repositions an item whose start ticks changed; an item flagged as queued but not found
        /// by reference is inserted as new.
        /// </summary>
        private void EnqueueInQueue(TimedCommandItem value)
        {
            Int32 index = GetIndexofItem(value);
            if (index < _iCount)
            {
                MoveQueueDelta(index);
            }
            else
            {
                EnqueueNewItem(value);
            }
        }

        /// <summary>
        /// Linear search by reference identity; returns _iCount when the item is not among the
        /// occupied slots.
        /// </summary>
        private Int32 GetIndexofItem(TimedCommandItem value)
        {
            Int32 index = 0;
            while (!Object.ReferenceEquals(_commandItems[index], value) && index < _iCount)
            {
                index++;
            }
            return index;
        }

        /// <summary>
        /// Restores sort order after one entry's StartTicks changed: it moves toward the tail while
        /// later than its successor, then toward the head while earlier than its predecessor.
        /// Because the rest is sorted, at most one direction moves. Example: [10,20,30,40] with
        /// slot 0 changed to 35 becomes [20,30,35,40].
        /// </summary>
        private void MoveQueueDelta(Int32 index)
        {
            TimedCommandItem command = _commandItems[index];
            if (index < _iCount)
            {
                //nach unten
                Int32 next = index + 1;
                Int32 prev = index - 1;
                while (
                    (next < _iCount) &&
                    (command.StartTicks > _commandItems[next].StartTicks))
                {
                    _commandItems[index] = _commandItems[next];
                    index = next;
                    next++;
                }
                while ((prev >= 0) && (command.StartTicks < _commandItems[prev].StartTicks))
                {
                    _commandItems[index] = _commandItems[prev];
                    index = prev;
                    prev--;
                }
                _commandItems[index] = command;
            }
        }

        /// <summary>
        /// One insertion-sort step from the tail: larger entries shift right until the slot fits.
        /// Equal start ticks go after existing ones because the test is strict. Example: [10,20,30]
        /// plus 15 gives [10,15,20,30].
        /// </summary>
        private void EnqueueNewItem(TimedCommandItem item)
        {
            Int32 prev = _iCount - 1;
            // The count is raised before the write; the slot at the old count is free because
            // CheckCommandQueue grows the array as soon as it fills up.
            Int32 next = _iCount++;
            while ((next > 0) && (item.StartTicks < _commandItems[prev].StartTicks))
            {
                _commandItems[next] = _commandItems[prev];
                next = prev;
                prev--;
            }

            _commandItems[next] = item;
            if (Trace)
            {
                MsgMfc.SendTraceMessage(_schema, _QueueName + " nextslot:" + next.ToString() + " CommandItemQueue(" + _iCount.ToString() + ") add " + item.ToString());
            }
            item.InQueue = true;
            // Growing right after an insert keeps at least one spare slot for the next insert.
            CheckCommandQueue();
        }

        /// <summary>
        /// When every slot is used, copies into an array hc_queuemax larger and nulls the old
        /// slots. Example: the 1000th insert grows the length from 1000 to 2000.
        /// </summary>
        private void CheckCommandQueue()
        {
            if (_iCount >= _commandItems.Length)
            {
                int count = (_iCount) + hc_queuemax;
                var newitems = 0;
                var newcommandItems = new TimedCommandItem[count];
                for (var commandcount = 0; commandcount < _iCount; commandcount++)
                {
                    newcommandItems[newitems] = _commandItems[commandcount];
                    _commandItems[commandcount] = null;
                    newitems++;
                }
                _commandItems = newcommandItems;
                if (Trace) MsgMfc.SendTraceMessage(_schema, _QueueName + " _commandItems[" + Count.ToString() + "] grössevergösserung:" + _commandItems.Length.ToString());
            }
        }
        /// <summary>
        /// Sets _waitMS from the head item's start: 10000 when empty, otherwise the milliseconds
        /// remaining, capped at 10000. Example: head 250 ms ahead gives 250, 30 s ahead gives
        /// 10000, and 100 ms overdue gives -100, which the loop treats as due. Any exception falls
        /// back to 10000.
        /// </summary>
        private void UpdateCountForCheckMS()
        {
            try
            {
                if (_iCount < 1 || _commandItems == null || _commandItems.Length == 0)
                {
                    _waitMS = 10 * 1000;
                }
                else
                {
                    var firststart = _commandItems[0]; 
                    _waitMS = (int)((firststart.StartTicks - DateTime.Now.Ticks) / TimeSpan.TicksPerMillisecond);
                    if (_waitMS > 10000) { _waitMS = 10000; }
                }
                if (Trace) { MsgMfc.SendTraceMessage(_schema, _QueueName + " " + _taskThread.ThreadState.ToString() + " start in " + _waitMS.ToString() + " Anzahl " + _iCount.ToString()); }
            }
            catch (Exception exc)
            {
                MsgMfc.SendExceptionMessage(_schema, "UpdateCountForCheckMS=>" + _QueueName, exc);
                _waitMS = 10000;
            }
        }
        /// <summary>
        /// Recompute first, then signal, so the woken loop reads the new wait; callers hold one of
        /// the locks.
        /// </summary>
        private void CheckScheduleInner()
        {
            UpdateCountForCheckMS();
            _waitHandle.Set();
        }

        /// <summary>
        /// Stops task executions for the given member.
        /// </summary>
        /// <param name="value">Zu stoppender Task</param>               
        public void Cancel(TimedCommandItem value)
        {
            try
            {
                // An empty queue returns without taking the lock.
                if (_iCount < 1)
                {
                    if (Trace) { MsgMfc.SendTraceMessage(_schema, _QueueName + " Cancel not found " + value.ToString()); }
                    return;
                }
                using (_dataLock.TakeLock(_schema))
                {
                    try
                    {
                        // An item not flagged as queued is still searched for and removed if
                        // found.
                        if (value.InQueue)
                        {
                            value.InQueue = false;
                        }
                        else
                        {
                            if (Trace) { MsgMfc.SendTraceMessage(_schema, _QueueName + " Cancel !IsinQueue " + value.ToString()); }
                        }
                        CancelInner(value);
                        CheckScheduleInner();
                    }
                    catch (Exception exc)
                    {
                        MsgMfc.SendExceptionMessage(_schema, "Cancel", exc);
                    }
                }
            }
            catch (Exception exc)
            {
                MsgMfc.SendExceptionMessage(_schema, "ScheduleTaskCheckThead=>" + _QueueName, exc);
                // Falls back to the 10 s wait after an unexpected failure.
                _waitMS = 10000;
            }
        }
        /// <summary>
        /// Removes the item found by reference; not finding it changes nothing.
        /// </summary>
        private void CancelInner(TimedCommandItem value)
        {
            try
            {
                int index = GetIndexofItem(value);
                if (index < _iCount)
                {
                    TimedCommandItem item2 = DequeueInIndex(index);
                    if (Trace)
                    {
                        if (!Object.ReferenceEquals(item2, value))
                        {
                            MsgMfc.SendTraceMessage(_schema, _QueueName + " CancelInner" + item2.ToString() + " != " + value.ToString());
                        }
                    }
                }
                else
                {
                    if (Trace) { MsgMfc.SendTraceMessage(_schema, _QueueName + " CancelInner !IndexFound" + value.ToString()); }
                }
            }
            catch (Exception exc)
            {
                MsgMfc.SendExceptionMessage(_schema, "CancelInner=>" + _QueueName, exc);
            }
        }

        /// <summary>
        /// Removes one slot by shifting all later entries one place toward the head, which keeps
        /// the order, clears the item's InQueue and returns it. An index at or beyond the count
        /// returns null.
        /// </summary>
        private TimedCommandItem DequeueInIndex(Int32 index)
        {
            try
            {
                if (index < _iCount)
                {
                    TimedCommandItem item = _commandItems[index];
                    item.InQueue = false;
                    Int32 v_next_index = index + 1;
                    if (Trace) MsgMfc.SendTraceMessage(_schema, _QueueName + " Dequeue nextindex:" + v_next_index.ToString() + " von (" + _iCount.ToString() + item.ToString());
                    while (v_next_index < _iCount)
                    {
                        _commandItems[index] = _commandItems[v_next_index];
                        index = v_next_index;
                        v_next_index++;
                    }
                    _iCount--;
                    return item;
                }
                if (Trace) { MsgMfc.SendTraceMessage(_schema, _QueueName + " nicht gefunden index:" + _iCount.ToString() + " == " + index.ToString()); }
                return null;
            }
            catch (Exception exc)
            {
                MsgMfc.SendExceptionMessage(_schema, "Dequeue=>" + _QueueName, exc);
                return null;
            }
        }

        /// <summary>
        /// Gibt den Zustand der Queue und die gelisteten Tasks als Text zurück.
        /// </summary>
        /// <returns>Textdarstellung</returns>
        public override String ToString()
        {
            var builder = new StringBuilder("CommandQueue:");
            Boolean locktry = false;
            // Waits up to 1 s for the monitor of the _dataLock object; the text is built either
            // way, marked NoLock when the monitor was not obtained.
            Monitor.TryEnter(_dataLock, 1000, ref locktry);
            try
            {
                builder.Append(_QueueName);
                if (_interruptTaskSchedulingIntern) { builder.Append("\nNotWorkingIntern"); }
                if (!locktry) { builder.Append("\nNoLock"); }
                if (!_taskSchedulingRunning) { builder.Append("\nNotWorking"); }

                builder.Append(" CommandQueue(");
                builder.Append(_iCount);
                builder.Append(")");
                builder.Append(_taskThread.ThreadState.ToString());
                builder.Append(" MS:");
                builder.Append(_minWaitMS);
                if (_scheduleStarted != null)
                {
                    builder.Append(" Schedueler working since:");
                    builder.Append(_scheduleStarted.ToString());
                }

                for (int i = 0; i < _iCount; i++)
                {
                    builder.Append("\n");
                    builder.Append(i);
                    builder.Append(" ");
                    builder.Append(new DateTime(_commandItems[i].StartTicks).ToString());
                    builder.Append(" ");

                    // RepeatMS in hexadecimal with at least five digits; for example 1000 prints
                    // as 003E8.
                    builder.Append(_commandItems[i].RepeatMS.ToString("X5"));
                    builder.Append(" ");
                    builder.Append(_commandItems[i].Name);
                    if (_commandItems[i].IsExecuting)
                    {
                        builder.Append(" Run");
                    }
                    if (!_commandItems[i].InQueue)
                    {
                        builder.Append(" !InQueue");
                    }
                }
                return builder.ToString();
            }
            catch (Exception exc)
            {
                MsgMfc.SendExceptionMessage(_schema, "ToString", exc);
                return builder.ToString();
            }
            finally
            {
                // Released only when TryEnter succeeded.
                if (locktry) { MonitorExt.Exit2(_dataLock, _schema); }
            }
        }

        /// <summary>
        /// Für Batch-Test, Kommt nicht auf den SchedulerThread
        /// </summary>
        public void ExecuteAndRestartTimer()
        {

            try
            {
                // Items still run as pool tasks through ExecuteCommans; only selection happens on
                // the calling thread, followed by the liveness check.
                if (Trace) { MsgMfc.SendTraceMessage(_schema, _QueueName + " ExecuteAndRestartTimer works SchedulerThread"); }
                ExecuteTasks();
                CheckIfThreadIsAlive();
                if (Trace) { MsgMfc.SendTraceMessage(_schema, _QueueName + " ExecuteAndRestartTimer works SchedulerThread done"); }
            }
            catch (Exception exc)
            {
                MsgMfc.SendExceptionMessage(_schema, "SchedueTaskWorkOnCalledThread=>" + _QueueName, exc);
            }

        }
        /// <summary>
        /// Works in two phases. Under the data lock it picks the due items, and FindNextItems also
        /// reschedules or removes them; the commands then run without the lock held. The finally
        /// block recomputes _waitMS even on an early return, and the polling loop depends on that
        /// to finish.
        /// </summary>
        private void ExecuteTasks()
        {
            try
            {
                TimedCommandItem[] commands;
                Boolean present = false;
                using (_dataLock.TakeLock(_schema))
                {
                    try
                    {
                        // While paused by WakeUpThread nothing is picked, so due items stay at the
                        // head.
                        if (_interruptTaskSchedulingIntern)
                        {
                            return;
                        }
                        if (!_taskSchedulingRunning)
                        {
                            if (Trace) { MsgMfc.SendTraceMessage(_schema, _QueueName + " ExecuteOut"); }
                            return;
                        }
                        commands = FindNextItems(out present);
                    }
                    catch (Exception exc)
                    {
                        MsgMfc.SendExceptionMessage(_schema, "Timer_Elapsed=>" + _QueueName, exc);
                        return;
                    }
                }
                if (present)
                {
                    try
                    {
                        ExecuteCommans(commands);
                    }
                    catch (ThreadInterruptedException)
                    {
                        MsgMfc.SendTraceMessage(_schema, _QueueName + " ExecuteCommans unterbrochen");
                    }
                }
            }
            catch (Exception exc)
            {
                MsgMfc.SendExceptionMessage(_schema, "Timer_Elapsed=>" + _QueueName, exc);
            }
            finally
            {
                using (_dataLock.TakeLock(_schema))
                {
                    try
                    {
                        UpdateCountForCheckMS();
                    }
                    catch (Exception exc)
                    {
                        MsgMfc.SendExceptionMessage(_schema, "Timer_Elapsed=>" + _QueueName, exc);
                    }
                }
            }
        }
        /// <summary>
        /// Runs the items one after another, waiting at most 1 s each; a slower item keeps running
        /// in the background while the next one starts.
        /// </summary>
        private void ExecuteCommans(TimedCommandItem[] items)
        {
            try
            {
                for (int index = 0; index < items.Length; index++)
                {

                    TimedCommandItem item = items[index];
                    if (item != null)
                    {
                        // task is the continuation: it runs the item a second time only if the
                        // first run faulted, and otherwise ends as cancelled right after the first
                        // run, so its completion follows the first run.
                        Task task = Task.Run(() => { ExecuteCommandItem(item); }).ContinueWith((Task) => { ExecuteCommandItem(item); }, System.Threading.CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
                        Task.WaitAny(task, Task.Delay(1000));
                        if (!task.IsCompleted)
                        {
                            // The counter moves up by one per timeout (capped at 10) and down by
                            // one per timely run. The error is sent only when it reaches 9.
                            // Example: nine timeouts in a row report once; it must fall below 9
                            // and climb back to report again.
                            if (_commandExecutionCount < 10) _commandExecutionCount++;
                            if (_commandExecutionCount == 9)
                            {
                                MsgMfc.SendErrorMessage(_schema, "ExecuteCommandsTimeout", _commandExecutionCount.ToString() + " " + item.Name + " works in " + _QueueName, true);
                            }
                        }
                        else if (_commandExecutionCount > 0) _commandExecutionCount--;
                    }
                }
            }
            catch (Exception exc)
            {
                MsgMfc.SendExceptionMessage(_schema, "TimerCommandQueue.ExecuteCommand=>" + _QueueName, exc);
            }
        }

        /// <summary>
        /// Initial array capacity, growth step, and the log threshold in ThreadIsWorking.
        /// </summary>
        private const int hc_queuemax = 1000;

        /// <summary>
        /// Counts the leading entries starting before now plus _minWaitMS and copies them out
        /// first, since rescheduling and removal shift the array. Items with RepeatMS &gt; 0 are
        /// advanced by whole periods and repositioned; other items are removed. Items already
        /// executing are rescheduled but left out of the result, so they do not start twice; the
        /// rest are marked executing and set present.
        /// </summary>
        private TimedCommandItem[] FindNextItems(out Boolean present)
        {
            present = false;
            try
            {
                int index = 0;
                if (_iCount > 0)
                {
                    Int64 limit = DateTime.Now.Ticks + (_minWaitMS * TimeSpan.TicksPerMillisecond);

                    // Null slots are counted into the due range and skipped later.
                    while (index < _iCount && (_commandItems[index] == null || _commandItems[index].StartTicks < limit)) { index++; }
                    if (index > 0)
                    {
                        TimedCommandItem[] commandItemArray = new TimedCommandItem[index];
                        for (Int32 item2 = 0; item2 < index; item2++)
                        {
                            TimedCommandItem item = _commandItems[item2];
                            if (item == null)
                            {
                                if (Trace) { MsgMfc.SendTraceMessage(_schema, _QueueName + " _commandItems == null index" + item2.ToString()); }
                            }
                            else
                            {
                                commandItemArray[item2] = item;
                            }
                        }

                        for (Int32 item3 = 0; item3 < index; item3++)
                        {
                            TimedCommandItem item = commandItemArray[item3];
                            if (item != null)
                            {
                                if (item.RepeatMS != -1 && item.RepeatMS > 0)
                                {
                                    // Skips missed runs, so an overdue item runs once. Example:
                                    // RepeatMS 200, start now-500 ms and limit now+50 ms step
                                    // through -300 and -100 to +100 ms.
                                    Int64 starttick = item.StartTicks;
                                    while (starttick < limit) starttick += TimeSpan.TicksPerMillisecond * item.RepeatMS;
                                    item.SetStartTicksIntern(starttick);
                                    EnqueueInQueue(item);
                                }
                                else
                                {
                                    CancelInner(item);
                                }

                                if (item.IsExecuting)
                                {
                                    commandItemArray[item3] = null;
                                }
                                else
                                {
                                    item.IsExecuting = true;
                                    present = true;
                                }
                            }
                        }
                        return commandItemArray;
                    }
                    if (Trace) { MsgMfc.SendTraceMessage(_schema, _QueueName + " IndexIstNull CommandItemQueue(" + _iCount.ToString() + ")"); }
                }
                return new TimedCommandItem[0];
            }
            catch (Exception exc)
            {
                MsgMfc.SendExceptionMessage(_schema, "FindNextItemInner=>" + _QueueName, exc);
                return new TimedCommandItem[0];
            }
        }

        /// <summary>
        /// Führt einen Task aus
        /// </summary>
        /// <param name="value">Der Task</param>
        public ResultInfo ExecuteCommandItem(TimedCommandItem value)
        {
            ResultInfo result = ResultInfo.OK;
            try
            {
                if (value == null)
                {
                    MsgMfc.SendMessage(_schema, SystemMessageId.CommandQueueCommandError, "Command is not assigned", String.Empty);
                    return result;
                }
                Int64 startticks = DateTime.UtcNow.Ticks;
                try
                {
                    value.IsExecuting = true;
                    if (Trace)
                    {
                        MsgMfc.SendTraceMessage(_schema, _QueueName + " ExecuteCommandItem " + value.ToString());
                    }
                    if (value.Command != null)
                    {
                        result = ResultInfo.Add(result, value.Command(value.Argument));
                    }
                }
                catch (Exception exc)
                {
                    MsgMfc.SendMessage(_schema, SystemMessageId.CommandQueueCommandError, value.Name, exc.Message);

                }
                finally
                {
                    value.IsExecuting = false;
                    if (Trace)
                    {
                        MsgMfc.SendTraceMessage(_schema, _QueueName + " IsExecuting Off" + value.ToString());
                    }
                    // Duration is measured with UtcNow; runs longer than 2000 ms send an overload
                    // error without changing the result.
                    Int32 cmdtimediff = (Int32)((DateTime.UtcNow.Ticks - startticks) / TimeSpan.TicksPerMillisecond);
                    if (cmdtimediff > 2000)
                    {
                        MsgMfc.SendErrorMessage(_schema, "ExecuteCommandsOverload", _QueueName + " " + value.Name + " delayed " + cmdtimediff.ToString() + "ms", false);
                    }
                }
            }
            catch (Exception exc)
            {
                MsgMfc.SendExceptionMessage(_schema, "ScheduleCommand=>" + _QueueName, exc);
            }
            return result;
        }

        /// <summary>
        /// Gibt die Anzahl der gelisteten Items der schedulingliste zurück
        /// </summary>
        public Int32 Count { get { return _iCount; } }

        /// <summary>
        /// Clears the running flag, disposes the event, and drops every item's command, argument
        /// and slot plus the schema; all exceptions are swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _taskSchedulingRunning = false;
                _waitHandle.Dispose();
                if (_commandItems != null)
                {
                    for (int commandscount = 0; commandscount < _commandItems.Length; commandscount++)
                    {
                        if (_commandItems[commandscount] != null)
                        {
                            _commandItems[commandscount].Command = null;
                            _commandItems[commandscount].Argument = null;
                            _commandItems[commandscount] = null;
                        }
                    }
                }
                _commandItems = null;
                _schema = null;
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Timeout gauge for ExecuteCommans, kept between 0 and 10.
        /// </summary>
        Int32 _commandExecutionCount = 0;

    }
}
