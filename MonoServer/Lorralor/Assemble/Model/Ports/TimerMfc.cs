using System;
using System.Threading;

namespace Lorralor.Assemble.Model.Ports
{
	/// <summary>
	/// One-shot timer of a port: StartMs(ms) or Startticks(ticks) arms it (at least MinMS ahead),
	/// the callback runs once when it is due, Stop disarms it.
	/// </summary>
	public class TimerMfc : IDisposable
	{
		private readonly Timer timer;
		private readonly object sync = new object();

		public string Name = string.Empty;
		public int MinMS;

		public TimerMfc(TimerCallback callback, object state)
		{
			timer = new Timer(s =>
			{
				lock (sync)
				{
					IsRunning = false;
				}
				callback(s);
			}, state, Timeout.Infinite, Timeout.Infinite);
		}

		public bool IsRunning { get; private set; }

		/// <summary>
		/// Due time of the armed timer (DateTime ticks).
		/// </summary>
		public long StartTicks { get; private set; }

		/// <summary>
		/// Delay in milliseconds of the last arming.
		/// </summary>
		public long StartMS { get; private set; }

		public void StartMs(long ms)
		{
			lock (sync)
			{
				StartMS = Math.Max(ms, MinMS);
				StartTicks = DateTime.Now.Ticks + StartMS * TimeSpan.TicksPerMillisecond;
				IsRunning = true;
				timer.Change(StartMS, Timeout.Infinite);
			}
		}

		public void Startticks(long ticks)
		{
			StartMs((ticks - DateTime.Now.Ticks) / TimeSpan.TicksPerMillisecond);
		}

		public void Stop()
		{
			lock (sync)
			{
				IsRunning = false;
				timer.Change(Timeout.Infinite, Timeout.Infinite);
			}
		}

		public void Dispose()
		{
			Stop();
			timer.Dispose();
		}
	}
}
