/*
 * Holds pending CommandItem objects in a growable ring buffer guarded by one lock, so threads can
 * add work while a consumer removes it in order. Enqueue appends at the tail. EnqueuePriority
 * inserts behind the last priority item, so priority work runs ahead of normal work. Dequeue takes
 * from the head and discards items whose connector has lost its port or function block. Each
 * item's IsInQueue flag keeps one item from being queued twice, and after a successful add the
 * lock is released before ItemEnqueued fires so a waiting consumer can wake.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;

using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;


namespace Lorralor.Assemble.Model.Communication
{
  // **********************************************************************************************
  // ** CommandItemQueue
  // **
  // **
  // **********************************************************************************************
  /// <summary>
  ///   Command item queue
  ///   
  ///   
  /// </summary>
  public class CommandItemQueue: IDisposable
  {

    /// <summary>
    /// Guards the buffer and the position and count fields; Peek, Dequeue, Enqueue, EnqueuePriority
    /// and Clear all take it through Monitor.
    /// </summary>
    private object _lockObj = new TraceLockObject("CommandItemQueue");
    /// <summary>
    /// When set, operations send trace messages; queue behaviour is the same either way.
    /// </summary>
    public bool Trace;
    /// <summary>
    /// Starts as the initial capacity of 600, then grows by the item count at each resize and feeds
    /// the next capacity formula in ArrangeQueue.
    /// </summary>
    private int _maxItems = 600;
    /// <summary>
    /// Ring buffer: live items run from _dequeueCommandItemPos forward for _countCommandItem slots,
    /// wrapping at the array end; every other slot is null.
    /// </summary>
    private CommandItem[] _itemsQueue;
    /// <summary>
    /// Passed along with trace and exception messages; items are not processed through it.
    /// </summary>
    public SchemaMfc Schema;

    /// <summary>
    /// Backing delegate for ItemEnqueued; add and remove update it without taking _lockObj.
    /// </summary>
    private RssEventHandler _eventItemEnqueued;
    public event RssEventHandler ItemEnqueued
    {
      // Retries the combine until CompareExchange finds the field unchanged since it was read, so
      // a handler added at the same moment on another thread is not lost.
      add
      {
        RssEventHandler handler = _eventItemEnqueued;
        RssEventHandler comparand;
        do
        {
          comparand = handler;
          RssEventHandler value2 = (RssEventHandler)Delegate.Combine(comparand, value);
          handler = Interlocked.CompareExchange(ref _eventItemEnqueued, value2, comparand);
        }
        while (handler != comparand);
      }
      // Same retry loop as add, using Delegate.Remove; removing a handler that is not attached
      // leaves the list unchanged.
      remove
      {
        RssEventHandler handler = _eventItemEnqueued;
        RssEventHandler comparand;
        do
        {
          comparand = handler;
          RssEventHandler value2 = (RssEventHandler)Delegate.Remove(comparand, value);
          handler = Interlocked.CompareExchange(ref _eventItemEnqueued, value2, comparand);
        }
        while (handler != comparand);
      }
    }
    /// <summary>
    /// Called by Enqueue and EnqueuePriority only after they release the lock, so a slow handler
    /// does not hold up other threads using the queue.
    /// </summary>
    private void TriggerItemEnqueued()
    {
      if (_eventItemEnqueued != null)
      {
        _eventItemEnqueued(this);
      }
    }


    private string _queueName;
    public string QueueName
    {
      get { return _queueName; }
      set { _queueName = value; }
    }
    /// <summary>
    /// Leaves Schema unset and tracing off; callers set those after construction.
    /// </summary>
    public CommandItemQueue()
    {
      QueueName = "CommandItemQueue";
      _itemsQueue = new CommandItem[_maxItems];
    }
    /// <summary>
    /// _dequeueCommandItemPos is the head slot and _enqueueCommandItemPos the next free slot;
    /// Dequeue and Clear rewind both to 0 when the queue is empty.
    /// </summary>
    private int _dequeueCommandItemPos = 0;
    private int _enqueueCommandItemPos = 0;
    private int _countCommandItem = 0;

    /// <summary>
    /// Count at the last throttled trace in Dequeue, so that only changes of more than 100 items
    /// are logged.
    /// </summary>
    private int _lastLogCount = 0;
    /// <summary>
    /// Returns the head item without removing it, or null when empty; unlike Dequeue it does not
    /// skip items whose connector lost its port.
    /// </summary>
    public CommandItem Peek()
    {
      Monitor.Enter(_lockObj);
      try
      {
        if (_countCommandItem > 0)
        { return _itemsQueue[_dequeueCommandItemPos]; }
      }
      catch (Exception ex)
      {
        MsgMfc.SendExceptionMessage(Schema, "Error : " + QueueName, ex);
      }
      finally
      {
        Monitor.Exit(_lockObj);
      }
      return null;
    }
    /// <summary>
    /// Grows the buffer once the count reaches its length. Enqueue writes and advances first, so
    /// here the buffer is full with head and tail on the same slot, and the copy unrolls it from
    /// the head. The new length is Count + Count + _maxItems: with the starting 600 slots, the
    /// 600th enqueue gives 600 + 600 + 600 = 1800 slots and _maxItems becomes 1200.
    /// </summary>
    private void ArrangeQueue()
    {
      if (_countCommandItem >= _itemsQueue.Length)
      {
        int i = 0;
        CommandItem[] items = new CommandItem[Count + Count + _maxItems];
        // A contiguous run from head to tail; a full buffer has head equal to tail and so takes
        // the else branch.
        if (_dequeueCommandItemPos < _enqueueCommandItemPos)
        {
          for (int j = _dequeueCommandItemPos; j < _enqueueCommandItemPos; j++)
          {
            items[i] = _itemsQueue[j];
            _itemsQueue[j] = null;
            i++;
          }
        }
        else
        {
          // Wrapped layout: copy from the head to the array end, then from slot 0 up to the head,
          // which keeps the original order.
          int size = _itemsQueue.Length;
          for (int j = _dequeueCommandItemPos; j < size; j++)
          {
            items[i] = _itemsQueue[j];
            _itemsQueue[j] = null;
            i++;
          }
          for (int j = 0; j < _dequeueCommandItemPos; j++)
          {
            items[i] = _itemsQueue[j];
            _itemsQueue[j] = null;
            i++;
          }
        }

        // Items now start at slot 0, and the next free slot equals the count.
        _itemsQueue = items;
        _dequeueCommandItemPos = 0;
        _enqueueCommandItemPos = _countCommandItem;
        _maxItems += Count;

        if (Trace)
        {
          MsgMfc.SendTraceMessage(Schema, QueueName + " - " + _itemsQueue.Length + " - " + _maxItems);
        }
      }
    }
    /// <summary>
    /// Builds a one-line trace description from connector ID, port name and address and the
    /// function block Guid, with shorter texts when the port or function block is missing.
    /// </summary>
    private string GetCommandText(CommandItem item)
    {
      if (item.ConnectorFunction != null)
      {
        PortConnector connector = item.PortConnector;
        if (connector.Port != null && connector.Port.FunctionBlock != null)
        {
          return connector.ConID + " - " + connector.Port.Name + " - " + connector.Port.FBAddress + " - " + connector.Port.FunctionBlock.Guid;
        }
        else if (connector.Port == null)
        {
          return connector.ConID + " - command";
        }
        return connector.ConID + " - " + connector.Port.Name + " - " + connector.Port.FBAddress + " - no Port";
      }
      return "Invalid command";
    }
    /// <summary>
    /// Removes and returns the oldest usable item, or null when none remains. An item whose
    /// ConnectorFunction is set but whose connector, port or function block is missing is taken off
    /// and dropped, and the loop goes on, so one call can remove several items.
    /// </summary>
    public CommandItem Dequeue()
    {
      CommandItem p_Res = null;

      Monitor.Enter(_lockObj);
      try
      {
        while (p_Res == null && _countCommandItem > 0)
        {
          p_Res = _itemsQueue[_dequeueCommandItemPos];
          _itemsQueue[_dequeueCommandItemPos] = null;

          _dequeueCommandItemPos++;
          if (_dequeueCommandItemPos >= _itemsQueue.Length)
          { _dequeueCommandItemPos = 0; }

          _countCommandItem--;
          // Cleared before the checks so that a dropped item can be enqueued again later.
          p_Res.IsInQueue = false;

          if (p_Res.ConnectorFunction != null)
          {
            PortConnector connector = p_Res.PortConnector;
            if ((connector == null || connector.Port == null || connector.Port.FunctionBlock == null))
            {
              if (Trace)
              {
                MsgMfc.SendTraceMessage(Schema, QueueName + " - Remove : " + GetCommandText(p_Res));
              }
              p_Res = null;
            }
          }
        }
        // Rewinding an empty queue to slot 0 keeps later items in one contiguous run.
        if (_countCommandItem < 1)
        {
          _dequeueCommandItemPos = 0;
          _enqueueCommandItemPos = 0;
        }
        if (p_Res != null)
        {
          if (Trace)
          {
            MsgMfc.SendTraceMessage(Schema, QueueName + " - Dequeue: " + GetCommandText(p_Res) + " - after : " + _countCommandItem.ToString());
          }
        }
        else if (Trace)
        {
          // Throttles count-only traces: with _lastLogCount at 300, nothing is logged until the
          // count rises above 400 or falls below 200.
          if (_countCommandItem > _lastLogCount + 100 || _countCommandItem < _lastLogCount - 100)
          {
            MsgMfc.SendTraceMessage(Schema, QueueName + " - after : " + _countCommandItem.ToString());
            _lastLogCount = _countCommandItem;
          }
        }
      }
      catch (Exception ex)
      {
        MsgMfc.SendExceptionMessage(Schema, "Error : " + QueueName, ex);
      }
      finally
      {
        Monitor.Exit(_lockObj);
      }
      return p_Res;
    }
    /// <summary>
    /// Appends at the tail and marks the item as non-priority. An item already flagged IsInQueue is
    /// ignored and raises no event, so repeated enqueues of a pending item collapse into one entry.
    /// </summary>
    public void Enqueue(CommandItem item)
    {
      Monitor.Enter(_lockObj);
      bool pTrigger = false;
      try
      {
        if (!item.IsInQueue)
        {
          pTrigger = true;
          _itemsQueue[_enqueueCommandItemPos] = item;
          item.IsInQueue = true;
          item.Priority = false;
          _countCommandItem++;

          _enqueueCommandItemPos++;
          if (_enqueueCommandItemPos >= _itemsQueue.Length)
          { _enqueueCommandItemPos = 0; }
          // Runs after the tail advances and grows the buffer as soon as the last free slot is
          // used, so the next write always finds a free slot.
          ArrangeQueue();
          if (Trace)
          {
            MsgMfc.SendTraceMessage(Schema, QueueName + " - Einreihen: " + GetCommandText(item));
          }
        }
      }
      catch (Exception ex)
      {
        MsgMfc.SendExceptionMessage(Schema, "Error : " + QueueName, ex);
      }
      finally
      {
        Monitor.Exit(_lockObj);
        // Fires only when an item was actually added, and only after the lock is released.
        if (pTrigger)
        {
          TriggerItemEnqueued();
        }
      }
    }
    /// <summary>
    /// Inserts the item right behind the last queued priority item, or at the head when none is
    /// queued, and flags it as priority. Scanning backward from the tail slot, each non-priority
    /// item shifts one slot toward the tail until a priority item stops the scan. Example: priority
    /// A in slot 0, then B and C, tail at 3: C moves to 3, B to 2, A stops the scan, and the new
    /// item lands in slot 1, giving A, new, B, C.
    /// </summary>
    public void EnqueuePriority(CommandItem item)
    {
      Monitor.Enter(_lockObj);
      bool pTrigger = false;
      try
      {
        if (!item.IsInQueue)
        {
          pTrigger = true;
          int pos = _dequeueCommandItemPos;
          bool found = false;
          if (_countCommandItem > 0)
          {
            // Wrapped buffer: the scan runs from the tail down to slot 0, then moves the last
            // array slot into slot 0, then continues from the second-to-last slot down to the
            // head.
            if (_enqueueCommandItemPos < _dequeueCommandItemPos)
            {
              for (int i = _enqueueCommandItemPos; i >= 0; i--)
              {
                pos = i + 1;
                if (_itemsQueue[i] != null)
                {
                  if (_itemsQueue[i].Priority)
                  {
                    found = true;
                    break;
                  }
                  _itemsQueue[pos] = _itemsQueue[i];
                  _itemsQueue[i] = null;
                }
              }
              if (!found)
              {
                pos = 0;
                int i = _itemsQueue.Length - 1;
                if (_itemsQueue[i].Priority)
                {
                  found = true;
                }
                else
                {
                  _itemsQueue[pos] = _itemsQueue[i];
                  _itemsQueue[i] = null;
                }
              }
              if (!found)
              {
                for (int i = _itemsQueue.Length - 2; i >= _dequeueCommandItemPos; i--)
                {
                  pos = i + 1;
                  if (_itemsQueue[i] != null)
                  {
                    if (_itemsQueue[i].Priority)
                    {
                      found = true;
                      break;
                    }
                    _itemsQueue[pos] = _itemsQueue[i];
                    _itemsQueue[i] = null;
                  }
                }
              }
            }
            else
            {
              for (int i = _enqueueCommandItemPos; i >= _dequeueCommandItemPos; i--)
              {
                pos = i + 1;
                if (_itemsQueue[i] != null)
                {
                  if (_itemsQueue[i].Priority)
                  {
                    found = true;
                    break;
                  }
                  _itemsQueue[pos] = _itemsQueue[i];
                  _itemsQueue[i] = null;
                }
              }
            }
            // With no priority item found, every item has shifted one slot, so the head slot is
            // free and the new item becomes the next one dequeued.
            if (!found)
            {
              pos = _dequeueCommandItemPos;
            }
          }
          _itemsQueue[pos] = item;
          item.IsInQueue = true;
          item.Priority = true;
          _countCommandItem++;
          // One slot was added in total, so the tail advances by one just as in Enqueue.
          _enqueueCommandItemPos++;
          if (_enqueueCommandItemPos >= _itemsQueue.Length)
          { _enqueueCommandItemPos = 0; }
          ArrangeQueue();
          if (Trace)
          {
            MsgMfc.SendTraceMessage(Schema, QueueName + " - Einreihen: " + GetCommandText(item));
          }
        }
      }
      catch (Exception ex)
      {
        MsgMfc.SendExceptionMessage(Schema, "Error : " + QueueName, ex);
      }
      finally
      {
        Monitor.Exit(_lockObj);
        if (pTrigger)
        {
          TriggerItemEnqueued();
        }
      }
    }

    /// <summary>
    /// Gets the number of items in the list
    /// </summary>
    public int Count { get { return _countCommandItem; } }

    /// <summary>
    /// Resets IsInQueue on each held item so it can be queued again, empties the slots and rewinds
    /// both positions; the removed items are not handed back.
    /// </summary>
    public void Clear()
    {
      Monitor.Enter(_lockObj);
      try
      {
        if (_countCommandItem > 0)
        {
          if (_dequeueCommandItemPos < _enqueueCommandItemPos)
          {
            for (int i = _dequeueCommandItemPos; i < _enqueueCommandItemPos; i++)
            {
              if (_itemsQueue[i] != null)
              {
                _itemsQueue[i].IsInQueue = false;
                _itemsQueue[i] = null;
              }
            }
          }
          else
          {
            int size = _itemsQueue.Length;
            for (int i = _dequeueCommandItemPos; i < size; i++)
            {
              if (_itemsQueue[i] != null)
              {
                _itemsQueue[i].IsInQueue = false;
                _itemsQueue[i] = null;
              }
            }
            for (int i = 0; i < _dequeueCommandItemPos; i++)
            {
              if (_itemsQueue[i] != null)
              {
                _itemsQueue[i].IsInQueue = false;
                _itemsQueue[i] = null;
              }
            }
          }
        }
        _countCommandItem = 0;
        _dequeueCommandItemPos = 0;
        _enqueueCommandItemPos = 0;

        if (Trace)
        {
          MsgMfc.SendTraceMessage(Schema, QueueName + " - ItemQueue Cleared " + _itemsQueue.Length);
        }
      }
      catch (Exception ex)
      {
        MsgMfc.SendExceptionMessage(Schema, "Error : " + QueueName, ex);
      }
      finally
      {
        Monitor.Exit(_lockObj);
      }
    }

    /// <summary>
    /// Clears and detaches handlers only when at least one handler is attached; with none, items
    /// and their IsInQueue flags are left as they are.
    /// </summary>
    public void Dispose()
    {
      if (_eventItemEnqueued != null)
      {
        Clear();
        _eventItemEnqueued = null;
      }
    }
  }
}
