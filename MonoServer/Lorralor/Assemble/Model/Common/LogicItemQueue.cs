/*
 * Queues PortConnector items for logic processing in a growable circular array guarded by
 * syncQueue; head, tail and count track the live range. Each item's IsInLogicQueue flag keeps it
 * in the queue at most once: Enqueue and EnqueueFirst set the flag and skip items already flagged,
 * while Dequeue and Clear reset it. Dequeue discards items whose port or function block is missing
 * and returns the next usable one, or null. After each enqueue attempt the ItemEnqueued event is
 * raised outside the lock. Trace messages go out through MsgMfc when Trace is set.
 */
namespace Lorralor.Assemble.Model.Common
{
  using System;
  using Lorralor.Assemble.Model.Communication;
  using Lorralor.Assemble.Model.Compatibility;
  using Lorralor.Assemble.Model.Connect;

  /// <summary>Queue of port connectors waiting for logic processing.</summary>
  public class LogicItemQueue : IDisposable
  {
    private TraceLockObject syncQueue = new TraceLockObject("LogicItemQueue");
    private RssEventHandler ItemEnqueuedEvent;

    /// <summary>
    /// Turns on the detailed trace messages; the count-change messages from Dequeue are sent even
    /// when it is false.
    /// </summary>
    public bool Trace;
    /// <summary>
    /// Passed to the lock helpers and to every MsgMfc message.
    /// </summary>
    public SchemaMfc Schema;

    private string metaName;
    private PortConnector[] array;
    /// <summary>
    /// Starts at 1200 and grows by the current count at each resize; it is the extra room added on
    /// top of twice the count.
    /// </summary>
    private int capacity = 1200;

    /// <summary>
    /// head is the next slot to read and tail the next slot to write. Both wrap to 0 at the array
    /// end, and head equals tail both when the queue is empty and, briefly, when it is full.
    /// </summary>
    private int head;
    private int tail;
    private int count;
    /// <summary>
    /// Holds the count at the last count-change trace, so Dequeue logs only when the count moves by
    /// more than 1000.
    /// </summary>
    private int lastCount;

    public LogicItemQueue(string queueName)
    {
      this.metaName = cy.yq(-1704815711) + queueName;
      array = new PortConnector[capacity];
    }

    /// <summary>Occurs when ItemEnqueued.</summary>
    public event RssEventHandler ItemEnqueued
    {
      add
      {
        RssEventHandler tmp = ItemEnqueuedEvent;
        RssEventHandler tmp2;
        do
        {
          tmp2 = tmp;
          RssEventHandler newdelegate = (RssEventHandler)System.Delegate.Combine(tmp2, value);
          tmp = System.Threading.Interlocked.CompareExchange(ref ItemEnqueuedEvent, newdelegate, tmp2);
        }
        while (tmp != tmp2);
      }
      remove
      {
        RssEventHandler tmp = ItemEnqueuedEvent;
        RssEventHandler tmp2;
        do
        {
          tmp2 = tmp;
          RssEventHandler newdelegate = (RssEventHandler)System.Delegate.Remove(tmp2, value);
          tmp = System.Threading.Interlocked.CompareExchange(ref ItemEnqueuedEvent, newdelegate, tmp2);
        }
        while (tmp != tmp2);
      }
    }

    private void CallItemEnqueued()
    {
      if (ItemEnqueuedEvent != null)
      {
        // Handlers receive the queue itself as the argument.
        ItemEnqueuedEvent(this);
      }
    }

    /// <summary>
    /// 返回位于 Queue 开始处的对象但不将其移除。
    /// </summary>
    /// <returns>位于 Queue 开始处的对象；队列为空时返回null。</returns>
    public PortConnector Peek()
    {
      MonitorExt.Enter2(syncQueue, Schema);
      try
      {
        // Unlike Dequeue, Peek returns the head item even if its port or function block is
        // missing.
        if (count > 0)
          return array[head];
      }
      catch (Exception ex)
      {
        MsgMfc.SendExceptionMessage(Schema, cy.yq(-1704815722) + this.metaName, ex);
      }
      finally
      {
        MonitorExt.Exit2(syncQueue, Schema);
      }
      return null;
    }
    private void EnsureEnoughCapacity()
    {
      // Called right after an insert, so it runs when the array has just become full and head
      // equals tail.
      if (count >= array.Length)
      {
        // The new length is twice the count plus capacity: the first resize, at 1200 items, gives
        // 3600 slots and raises capacity to 2400.
        PortConnector[] tmp = new PortConnector[this.Count + this.Count + capacity];
        int mark = 0;
        if (head < tail)
        {
          for (int i = head; i < tail; i++)
          {
            tmp[mark] = array[i];
            array[i] = null;
            mark++;
          }
        }
        else
        {
          // With a full array head equals tail, so items are copied from head to the end and then
          // from 0 up to head, which keeps queue order.
          for (int i = head; i < array.Length; i++)
          {
            tmp[mark] = array[i];
            array[i] = null;
            mark++;
          }
          for (int i = 0; i < head; i++)
          {
            tmp[mark] = array[i];
            array[i] = null;
            mark++;
          }
        }
        array = tmp;
        // After the copy the items occupy slots 0 to count - 1.
        head = 0;
        tail = count;
        capacity = capacity + this.Count;
        if (this.Trace)
          MsgMfc.SendTraceMessage(Schema, metaName + cy.yq(-1704816350) + array.Length.ToString() + cy.yq(-1704816353) + capacity.ToString());
      }
    }
    /// <summary>
    /// Builds the trace description from the connection id, the port name, the address, the
    /// function block guid where present, and the queue flag, joined with separator strings.
    /// </summary>
    private string GetCellInfo(PortConnector pc)
    {
      if (pc.Port != null && pc.Port.FunctionBlock != null)
        return pc.ConID + cy.yq(-1704819576) + pc.Port.Name + cy.yq(-1704819576) + pc.Port.FBAddress + cy.yq(-1704819576) + pc.Port.FunctionBlock.Guid + cy.yq(-1704815740) + pc.IsInLogicQueue;
      else if (pc.Port == null)
        return pc.ConID + cy.yq(-1704815626) + pc.IsInLogicQueue;
      else
        return pc.ConID + cy.yq(-1704819576) + pc.Port.Name + cy.yq(-1704819576) + pc.Port.FBAddress + cy.yq(-1704815648) + pc.IsInLogicQueue;
    }
    /// <summary>
    /// 从 Queue 的开始处移除并返回对象。
    /// </summary>
    /// <returns>从 Queue 的开始处移除的对象。</returns>
    public PortConnector Dequeue()
    {
      PortConnector ret = null;
      MonitorExt.Enter2(this.syncQueue, Schema);
      try
      {
        // Keeps removing items until one has both a port and a function block. Unusable entries
        // are dropped with their flag cleared, and null is returned if none remain.
        while (ret == null && this.count > 0)
        {
          ret = array[head]; // 从 Queue 的开始处移除
          array[head] = null;

          head++;
          if (head >= array.Length)
            head = 0;
          this.count--;
          ret.IsInLogicQueue = false;
          if (ret.Port == null || ret.Port.FunctionBlock == null)
          {
            if (this.Trace)
              MsgMfc.SendTraceMessage(Schema, metaName + cy.yq(-1704815652) + GetCellInfo(ret));
            ret = null;
          }
        }
        // An empty queue resets both indices to 0.
        if (this.count < 1)
        {
          head = 0;
          tail = 0;
        }


        // When no item is traced, a message goes out only if the count has moved more than 1000
        // from lastCount: with lastCount 0, a count of 1001 is logged and becomes the new
        // lastCount.
        if (ret != null && this.Trace)
          MsgMfc.SendTraceMessage(Schema, metaName + cy.yq(-1704815669) + GetCellInfo(ret) + cy.yq(-1704815558) + count.ToString());
        else if (this.count > lastCount + 1000 || this.count < (lastCount-1000))
        {
          MsgMfc.SendTraceMessage(Schema, metaName + cy.yq(-1704815558) + count.ToString());
          lastCount=this.count;
        }
      }
      catch (Exception ex)
      {
        MsgMfc.SendExceptionMessage(Schema, cy.yq(-1704815572) + this.metaName, ex);
      }
      finally
      {
        MonitorExt.Exit2(this.syncQueue, Schema);
      }
      return ret;
    }
    /// <summary>
    /// 添加对象到队列的末尾。
    /// </summary>
    public void Enqueue(PortConnector value)
    {
      MonitorExt.Enter2(this.syncQueue, Schema);
      try
      {
        // An item already flagged as queued is not added again; only a trace message is sent for
        // it.
        if (!value.IsInLogicQueue)
        {
          // The slot at tail is free because the resize after each insert keeps the array from
          // staying full.
          array[tail] = value;
          value.IsInLogicQueue = true;
          this.count++;
          tail++;
          if (tail >= array.Length)
            tail = 0;

          EnsureEnoughCapacity();
          if ((value.Port == null || value.Port.FunctionBlock == null) && this.Trace)
            MsgMfc.SendTraceMessage(Schema, metaName + cy.yq(-1704815609) + GetCellInfo(value));
        }
        else
        {
          if ((value.Port == null || value.Port.FunctionBlock == null) && this.Trace)
            MsgMfc.SendTraceMessage(Schema, metaName + cy.yq(-1704815498) + GetCellInfo(value));
        }
      }
      catch (Exception ex)
      {
        MsgMfc.SendExceptionMessage(Schema, cy.yq(-1704815516) + this.metaName, ex);
      }
      finally
      {
        MonitorExt.Exit2(syncQueue, Schema);
        // Raised after the lock is released and on every call, even when nothing was added or an
        // exception was caught.
        this.CallItemEnqueued();
      }
    }
    /// <summary>
    /// 添加对象到队列的开始。
    /// </summary>
    public void EnqueueFirst(PortConnector value)
    {
      MonitorExt.Enter2(this.syncQueue, Schema);
      try
      {
        if (!value.IsInLogicQueue)
        {
          // 将队列整体右移1位，在开始处空出一个位置。
          if (this.count > 0)
          {
            // Shifts every item one slot right so the head slot becomes free while head itself
            // stays put. In the wrapped case, slots 0 to tail shift first, then the last slot
            // moves to slot 0, then slots from head to the end shift; null slots are skipped.
            if (tail < head)
            {
              for (int i = tail; i >= 0; i--)
              {
                if (array[i] != null)
                {
                  array[i + 1] = array[i];
                  array[i] = null;
                }
              }

              array[0] = array[array.Length - 1];
              array[array.Length - 1] = null;

              for (int i = array.Length - 2; i >= head; i--)
              {
                if (array[i] != null)
                {
                  array[i + 1] = array[i];
                  array[i] = null;
                }
              }
            }
            else
            {
              // Unwrapped case: moving from tail down to head shifts the range one slot right into
              // the free tail slot.
              for (int i = tail; i >= head; i--)
              {
                if (array[i] != null)
                {
                  array[i + 1] = array[i];
                  array[i] = null;
                }
              }
            }
          }


          // head still points at the first slot, which now holds the new item, and tail advances
          // by one as in Enqueue.
          array[head] = value;
          value.IsInLogicQueue = true;
          this.count++;
          tail++;
          if (tail >= array.Length)
            tail = 0;

          // The resize runs here as well, since the shift used up the last free slot.
          EnsureEnoughCapacity();
          if ((value.Port == null || value.Port.FunctionBlock == null) && this.Trace)
            MsgMfc.SendTraceMessage(Schema, metaName + cy.yq(-1704815609) + GetCellInfo(value));
        }
        else
        {
          if ((value.Port == null || value.Port.FunctionBlock == null) && this.Trace)
            MsgMfc.SendTraceMessage(Schema, metaName + cy.yq(-1704815498) + GetCellInfo(value));
        }
      }
      catch (Exception ex)
      {
        MsgMfc.SendExceptionMessage(Schema, cy.yq(-1704815516) + this.metaName, ex);
      }
      finally
      {
        MonitorExt.Exit2(syncQueue, Schema);
        this.CallItemEnqueued();
      }
    }
    /// <summary>
    /// 返回队列中的对象个数。
    /// </summary>
    public int Count
    {
      get
      {
        return count;
      }
    }
    /// <summary>
    /// 删除队列当中的所有内容
    /// </summary>
    public void Clear()
    {
      MonitorExt.Enter2(this.syncQueue, Schema);
      try
      {
        // Each held item has its flag reset so it can be queued again later.
        if (this.count > 0)
        {
          if (head < tail)
          {
            for (int i = head; i < tail; i++)
            {
              if (array[i] != null)
              {
                array[i].IsInLogicQueue = false; ;
                array[i] = null;
              }
            }
          }
          else
          {
            int len = array.Length;
            for (int i = head; i < len; i++)
            {
              if (array[i] != null)
              {
                array[i].IsInLogicQueue = false; ;
                array[i] = null;
              }
            }
            for (int i = 0; i < head; i++)
            {
              if (array[i] != null)
              {
                array[i].IsInLogicQueue = false; ;
                array[i] = null;
              }
            }
          }
        }
        this.count = 0;
        this.head = 0;
        this.tail = 0;
        if (this.Trace)
          MsgMfc.SendTraceMessage(Schema, metaName + cy.yq(-1704815521) + array.Length.ToString());
      }
      catch (Exception ex)
      {
        MsgMfc.SendExceptionMessage(Schema, cy.yq(-1704815537) + this.metaName, ex);
      }
      finally
      {
        MonitorExt.Exit2(this.syncQueue, Schema);
      }
    }

    public void Dispose()
    {
      // Clears the queue and drops the handlers only when a handler is attached; otherwise the
      // items stay in the array.
      if (ItemEnqueuedEvent != null)
      {
        this.Clear();
        this.ItemEnqueuedEvent = null;
      }
    }
  }
}
