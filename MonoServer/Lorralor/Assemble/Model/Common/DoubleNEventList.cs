/*
 * Keeps a fixed-length array of DoubleN values behind the syncList lock and raises DataChanged
 * with an element's index when that element changes. Callers first register the indices they want
 * to watch. RegisterEvent and UnregisterEvent count registrations, so an index stays watched until
 * each registration is undone or ClearEvents runs. SetValue and the SetData overloads store only
 * values that differ under DoubleN equality. ToByteArray packs the raw numbers into two bytes per
 * element.
 */
using System;
using System.Collections.Generic;

using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Common
{
  /// <summary>存储数据的特定数组类。该类支持维护<see cref="DoubleN"/>数组与<see cref="System.Byte"/>[]数组的复制；并支持数组内容的Null值管理。</summary>
  public class DoubleNEventList
  {
    /// <summary>
    /// The length is fixed by the constructor; no method resizes the array.
    /// </summary>
    private DoubleN[] data;
    /// <summary>
    /// Maps a watched index to the number of times it was registered.
    /// </summary>
    private Dictionary<int, int> eventKeys;
    private RssEventHandler DataChangedEvent;
    private TraceLockObject syncList = new TraceLockObject("DoubleNEventList");

    /// <summary>初始化新的实例。</summary>
    /// <param name="size">要创建的数组集的长度。</param>
    public DoubleNEventList(int size)
    {
      data = new DoubleN[size];
      eventKeys = new Dictionary<int, int>(size);
    }

    /// <summary>返回新的<see cref="System.Byte"/>[]数组，该数组的长度为要管理的数组集长度的2倍。</summary>
    /// <returns><see cref="System.Byte"/>[]数组，该数组的长度为要管理的数组集长度的2倍。</returns>
    public byte[] ToByteArray()
    {
      // Each element's raw number comes from the explicit double cast, so it is 0 for absent
      // values. It is cut to a ushort and written low byte first: 300.0 gives 0x2C then 0x01.
      byte[] ret = new byte[data.Length * 2];
      for (int i = 0; i < data.Length; i++)
      {
        ushort v = (ushort)((double)data[i]);
        byte b0, b1;
        b0 = (byte)v;
        b1 = (byte)(v >> 8);
        ret[i + i] = b0;
        ret[i + i + 1] = b1;
      }
      return ret;
    }

    /// <summary>返回当前对象所管理的数组集的长度。</summary>
    /// <value>当前对象所管理的数组集的长度。</value>
    public int Length
    {
      get { return data.Length; }
    }

    /// <summary>设置数组集指定元素的实际值。</summary>
    internal void SetData(DoubleN[] values, ushort start, ushort length)
    {
      MonitorExt.Enter(syncList);
      try
      {
        // values[0] goes to index start; SetValue takes the lock again for each element.
        for (int i = start; i < start + length; i++)
          SetValue(i, values[i - start]);
      }
      finally
      {
        MonitorExt.Exit(syncList);
      }
    }

    /// <summary>设置数组集指定元素的实际值。</summary>
    internal void SetData(byte[] values, ushort start, ushort length)
    {
      MonitorExt.Enter(syncList);
      try
      {
        // Each byte widens to double and then converts implicitly to a present DoubleN.
        for (int i = start; i < start + length; i++)
          SetValue(i, values[i - start]);
      }
      finally
      {
        MonitorExt.Exit(syncList);
      }
    }

    /// <summary>设置数组集指定元素的实际值。</summary>
    /// <param name="index">要设置实际值的索引。</param>
    /// <param name="value">指定值。</param>
    public void SetValue(int index, DoubleN value)
    {
      MonitorExt.Enter(syncList);
      try
      {
        // Indices at or past Length are ignored without error.
        if (data.Length > index)
        {
          // Uses DoubleN equality, so storing an equal value, or an absent value with the same
          // reason, raises no event.
          if (data[index] != value)
          {
            data[index] = value;
            // The handlers run while syncList is still held.
            OnValueChanged(index);
          }
        }
      }
      finally
      {
        MonitorExt.Exit(syncList);
      }
    }

    /// <summary>获取数组集指定元素的实际值。</summary>
    /// <param name="index">要获取实际值的索引。</param>
    /// <returns><see cref="DoubleN"/>类型的实际指定值。</returns>
    public DoubleN GetValue(int index)
    {
      MonitorExt.Enter(syncList);
      try
      {
        // Out-of-range reads return an absent value with reason Undefined.
        if (data.Length > index)
          return data[index];
        else
          return (DoubleN)NullReasons.Undefined;
      }
      finally
      {
        MonitorExt.Exit(syncList);
      }
    }

    /// <summary>将指定的<see cref="System.Int32"/>类型的索引添加到一个集合中。该集合链接到<see cref="DataChanged"/>事件，基于该索引，<see cref="DataChanged"/>事件处理函数就能知道当前要触发的索引。</summary>
    /// <param name="index">需要添加的索引值。</param>
    public void RegisterEvent(int index)
    {
      MonitorExt.Enter(syncList);
      try
      {
        // Counts repeated registrations of the same index.
        if (eventKeys.ContainsKey(index))
          eventKeys[index] = eventKeys[index] + 1;
        else
          eventKeys.Add(index, 1);
      }
      finally
      {
        MonitorExt.Exit(syncList);
      }
    }

    /// <summary>清除所有的事件索引注册集。</summary>
    public void ClearEvents()
    {
      MonitorExt.Enter(syncList);
      try
      {
        eventKeys.Clear();
      }
      finally
      {
        MonitorExt.Exit(syncList);
      }
    }

    /// <summary>将指定的<see cref="System.Int32"/>类型的索引从在事件集合中移去。该集合链接到<see cref="DataChanged"/>事件，基于该索引，<see cref="DataChanged"/>事件处理函数就能知道当前要触发的索引。</summary>
    /// <param name="index">需要移去的索引值。</param>
    public void UnregisterEvent(int index)
    {
      MonitorExt.Enter(syncList);
      try
      {
        if (eventKeys.ContainsKey(index))
        {
          // Only the last unregistration removes the index; unknown indices are ignored.
          if (eventKeys[index] > 1)
            eventKeys[index] = eventKeys[index] - 1;
          else
            eventKeys.Remove(index);
        }
      }
      finally
      {
        MonitorExt.Exit(syncList);
      }
    }

    /// <summary>当该类中的数组集元素发生变化时触发的事件处理函数。</summary>
    public event RssEventHandler DataChanged
    {
      add
      {
        // Lock-free add: combines with the current delegate and publishes with CompareExchange,
        // retrying if another thread replaced the delegate in the meantime.
        RssEventHandler tmp = DataChangedEvent;
        RssEventHandler tmp2;
        do
        {
          tmp2 = tmp;
          RssEventHandler newdelegate = (RssEventHandler)System.Delegate.Combine(tmp2, value);
          tmp = System.Threading.Interlocked.CompareExchange(ref DataChangedEvent, newdelegate, tmp2);
        }
        while (tmp != tmp2);
      }
      remove
      {
        // Same retry loop as add, but using Delegate.Remove.
        RssEventHandler tmp = DataChangedEvent;
        RssEventHandler tmp2;
        do
        {
          tmp2 = tmp;
          RssEventHandler newdelegate = (RssEventHandler)System.Delegate.Remove(tmp2, value);
          tmp = System.Threading.Interlocked.CompareExchange(ref DataChangedEvent, newdelegate, tmp2);
        }
        while (tmp != tmp2);
      }
    }

    /// <summary>触发发生变化的事件处理函数。</summary>
    /// <param name="index">发生变化的数据索引。</param>
    private void OnValueChanged(int index)
    {
      // Fires only for registered indices, and only when a handler is attached.
      if (DataChangedEvent != null && eventKeys.ContainsKey(index))
        DataChangedEvent(index);
    }
  }
}
