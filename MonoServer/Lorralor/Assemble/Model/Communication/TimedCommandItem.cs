using System;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Model.Communication
{
	/// <summary>
	/// A command of the schema's timed command queue: it runs first at StartTicks (or DelayMS
	/// after it is queued) and then every RepeatMS milliseconds (-1 or 0: once).
	/// </summary>
	public class TimedCommandItem
	{
		private long startTicks;

		public Func<object, ResultInfo> Command;
		public object Argument;
		public string Name = string.Empty;
		public int DelayMS;
		public int RepeatMS;
		public bool InQueue;
		public bool IsExecuting;
		public bool Trace;

		public TimedCommandItem(int delayMS, int repeatMS, Func<object, ResultInfo> command, object argument)
		{
			DelayMS = delayMS;
			RepeatMS = repeatMS;
			Command = command;
			Argument = argument;
			startTicks = DateTime.Now.Ticks + delayMS * TimeSpan.TicksPerMillisecond;
		}

		public TimedCommandItem(DateTime start, Func<object, ResultInfo> command, object argument)
			: this(0, -1, command, argument)
		{
			startTicks = start.Ticks;
		}

		public long StartTicks
		{
			get { return startTicks; }
		}

		public long DelayTicks
		{
			get { return DelayMS * TimeSpan.TicksPerMillisecond; }
		}

		internal void SetStartTicksIntern(long ticks)
		{
			startTicks = ticks;
		}

		public override string ToString()
		{
			return Name + " " + new DateTime(startTicks).ToString("HH:mm:ss.fff");
		}
	}
}
