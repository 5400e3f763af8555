/*
 * Runs one background thread that executes queued commands against a communication port and
 * retries those whose result says they cannot continue. The worker pulls from the shared queue it
 * subscribes to and from a private wait queue whose items carry a RetryTicks time, and it sleeps
 * on an AutoResetEvent set by the queue's ItemEnqueued event. While the port is disconnected it
 * leaves items queued and attempts a reconnect every half second if any are pending. Start and
 * Stop toggle the _started flag the loop checks, and Stop also empties both queues.
 */
using System;
using System.Threading;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication
{
  // **********************************************************************************************
  // ** CommandProcessor
  // **
  // **
  // **********************************************************************************************
  /// <summary>
  ///   Command processing
  ///   
  ///   
  /// </summary>
  public class CommandProcessor
  {
    /// <summary>
    /// Auto-reset: each Set releases one WaitOne, and a Set made while the worker is busy stays
    /// pending until its next wait.
    /// </summary>
    AutoResetEvent _ready = new AutoResetEvent(false);
    CommandItemQueue _queue;
    IComPortMfc _comPort;
    Thread _worker;
    private TraceLockObject _workerLock = new TraceLockObject("CommandProcessor");
    private bool _started;
    /// <summary>
    /// Holds items whose last run reported CanContinue false until their RetryTicks time passes.
    /// </summary>
    private CommandItemQueue _wait = new CommandItemQueue();
    /// <summary>
    /// Subscribes immediately, so enqueues made before Start leave _ready signalled for the first
    /// wait.
    /// </summary>
    public CommandProcessor(CommandItemQueue queue, IComPortMfc comPort)
    {
      _comPort = comPort;
      _queue = queue;
      _queue.ItemEnqueued += QueueItemEnqueued;
    }

    /// <summary>
    /// This is called when an item has been enqueued. It
    /// sets off the event that allows the worker thread to process the next item.
    /// </summary>
    /// <param name="sender"></param>
    void QueueItemEnqueued(object sender)
    {
      ActionQueueItemEnqueued();
    }


    void ActionQueueItemEnqueued()
    {
      try
      {
        _ready.Set();
      }
      catch (Exception ex)
      {
        MsgMfc.SendMessage(GlobalsMfc.Schema, SystemMessageId.LogicProcessorStartWorkerError, new string[] { ex.Message }, true);
      }
    }

    /// <summary>
    /// Start processing command items
    /// </summary>
    public void Start()
    {
      // Checked before the lock, so calls after a start return at once until Stop clears the flag.
      if (_started) { return; }
      MonitorExt.Enter2(_workerLock, GlobalsMfc.Schema);
      try
      {
        this._worker = new Thread(new ThreadStart(ProcessCommands));
        _worker.Name = "CommandProcessor";
        _worker.Priority = ThreadPriority.AboveNormal;
        // Set before the thread starts because ProcessCommands leaves its loop as soon as it reads
        // false.
        this._started = true;
        _worker.Start();
        MsgMfc.SendTraceMessage(null, "Started Processing Command Items");
      }
      finally
      {
        MonitorExt.Exit2(_workerLock, GlobalsMfc.Schema);
      }
    }


    /// <summary>
    /// Runs only when not started. A still-live old worker is interrupted and joined, except when
    /// it is in WaitSleepJoin state, before a new thread replaces it.
    /// </summary>
    public void ReStart()
    {
      if (_started) { return; }
      MonitorExt.Enter2(_workerLock, GlobalsMfc.Schema);
      try
      {
        if (_worker != null && _worker.IsAlive)
        {
          _worker.Interrupt();
          if (_worker.ThreadState != ThreadState.WaitSleepJoin)
          { _worker.Join(); }
          _worker = null;
        }
        _worker = new Thread(new ThreadStart(ProcessCommands));
        _worker.Name = "CommandProcessor";
        _worker.Priority = ThreadPriority.AboveNormal;
        this._started = true;
        _worker.Start();
        if (this._queue.Trace)
        {
          MsgMfc.SendTraceMessage(null, "Started Processing Command Items");
        }
      }
      finally
      {
        MonitorExt.Exit2(_workerLock, GlobalsMfc.Schema);
      }
    }

    /// <summary>
    /// Stop processing command items
    /// </summary>
    public void Stop()
    {
      MonitorExt.Enter2(_workerLock, GlobalsMfc.Schema);
      {
        try
        {
          // Clearing _started and then signalling _ready wakes a worker blocked in WaitOne so it
          // can leave its loop; Join waits at most 10 seconds and the reference is dropped either
          // way.
          this._started = false;
          ActionQueueItemEnqueued();
          if (this._worker != null)
          {
            this._worker.Join(10000);
          }
          this._worker = null;
          // Clearing both queues resets IsInQueue, so those items can be enqueued again after a
          // restart.
          this._queue.Clear();
          this._wait.Clear();
          if (this._queue.Trace)
          {
            MsgMfc.SendTraceMessage(null, "Stopped Processing Command Items");
          }
        }
        finally
        {
          MonitorExt.Exit2(_workerLock, GlobalsMfc.Schema);
        }
      }
    }

    /// <summary>
    /// Worker loop. With the port connected, a waiting item whose RetryTicks has passed is taken
    /// first, otherwise the next main-queue item. A fresh priority item gets RetryTicks 0 and a
    /// fresh normal item the current time plus 10 seconds; an item taken from the wait queue loses
    /// its priority and also gets plus 10 seconds.
    /// </summary>
    private void ProcessCommands()
    {
      try
      {
        _wait.QueueName = "Wait" + _queue.QueueName;
        while (_started)
        {
          CommandItem item = null;
          try
          {
            if (_comPort.IsConnected)
            {
              // Only the head of the wait queue has its RetryTicks compared with the current UTC
              // ticks.
              if (_wait.Count > 0 && _wait.Peek().RetryTicks < DateTime.UtcNow.Ticks)
              {
                item = _wait.Dequeue();
                // Null here means Dequeue dropped the waiting items it met, so the main queue is
                // tried instead.
                if (item == null)
                {
                  item = _queue.Dequeue();
                  if (item != null)
                  {
                    if (item.Priority)
                    {
                      item.RetryTicks = 0;
                    }
                    else
                    {
                      item.RetryTicks = DateTime.UtcNow.AddSeconds(10).Ticks;
                    }
                  }
                }
                else
                {
                  item.Priority = false;
                  item.RetryTicks = DateTime.UtcNow.AddSeconds(10).Ticks;
                }
              }
              else
              {
                item = _queue.Dequeue();
                if (item != null)
                {
                  if (item.Priority)
                  {
                    item.RetryTicks = 0;
                  }
                  else
                  {
                    item.RetryTicks = DateTime.UtcNow.AddSeconds(10).Ticks;
                  }
                }
              }
              // Nothing to run: poll every 100 ms while retries are pending so their due times are
              // noticed, otherwise block until the next enqueue.
              if (item == null)
              {
                if (_wait.Count > 0)
                { Thread.Sleep(100); }
                else
                {
                  _ready.WaitOne();
                }
              }
              else if (item.ConnectorFunction != null)
              {
                PortConnector connector = item.PortConnector;
                // An item without port or function block is skipped and not retried.
                if (connector.Port != null && connector.Port.FunctionBlock != null)
                {
                  // Runs the command; for a Modbus connector on a Modbus port, SetPortValue
                  // chooses the set or get handler that applies the result, followed by a 3 ms
                  // pause.
                  item.LastResultInfo = item.ConnectorFunction(connector);
                  ModbusPortMfc.ModbusPortConnector modbusConnector = connector as ModbusPortMfc.ModbusPortConnector;
                  if (modbusConnector != null)
                  {
                    ModbusPortMfc modbusPort = connector.Port as ModbusPortMfc;
                    if (modbusPort != null)
                    {
                      if (item.SetPortValue)
                      {
                        modbusConnector.ProcessSetValueResult(modbusPort, item.LastResultInfo);
                      }
                      else
                      {
                        modbusConnector.ProcessGetValueResult(modbusPort, item.LastResultInfo);
                      }
                      Thread.Sleep(3);
                    }
                  }

                  // A result with CanContinue false is retried: RetryTicks 0 marks a fresh
                  // priority item, retried after 250 ms, while others keep the 10 second time set
                  // when taken. Priority items go ahead of normal ones in the wait queue.
                  if (!item.LastResultInfo.CanContinue)
                  {
                    if (item.RetryTicks == 0)
                    {
                      item.RetryTicks = DateTime.UtcNow.AddMilliseconds(250).Ticks;
                    }
                    if (item.Priority)
                    {
                      _wait.EnqueuePriority(item);
                    }
                    else
                    {
                      _wait.Enqueue(item);
                    }
                  }
                }
              }
            }
            else
            {
              // Disconnected: after a 500 ms pause, a reconnect is attempted only if either queue
              // holds an item, and nothing is dequeued; the Modbus port receives the reconnect
              // result only when the peeked item's connector is a Modbus connector.
              Thread.Sleep(500);
              item = _queue.Peek();
              if (item == null)
              {
                item = _wait.Peek();
              }
              if (item != null)
              {
                PortConnector connector = item.PortConnector;
                ResultInfo resultInfo = _comPort.ReConnect();
                if (connector is ModbusPortMfc.ModbusPortConnector)
                {
                  ModbusPortMfc modbusPort = connector.Port as ModbusPortMfc;
                  if (modbusPort != null)
                  {
                    modbusPort.ProcessReconnectResult(resultInfo);
                  }
                }
              }
            }
          }
          catch (Exception ex)
          {
            // Reports the error with the item when one is at hand, else with the queue's schema,
            // then the loop carries on with its next pass.
            if (item == null)
            {
              if (_queue != null)
                MsgMfc.SendExceptionMessage(_queue.Schema, "ProcessCommand " + ex.Message + "\r\n" + ex.StackTrace, ex);
              else
                MsgMfc.SendExceptionMessage(null, "ProcessCommand " + ex.Message + "\r\n" + ex.StackTrace, ex);
            }
            else
              MsgMfc.SendExceptionMessage(item, "ProcessCommand " + ex.Message + "\r\n" + ex.StackTrace, ex);
          }
        }
      }
      catch (Exception ex)
      {
        // Only errors outside the per-pass handler reach here, and the worker thread then ends.
        MsgMfc.SendExceptionMessage(null, "ProcessCommand", ex);
      }
    }
  }
}
