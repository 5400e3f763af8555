using System;

namespace Lorralor.Assemble.Model.Communication.Raspberry.IO.Components.Sensors.Distance.HcSr04
{
    internal static class Units
	{
		#region Classes

		public static class Velocity
		{
			public static class Sound
			{
				#region Methods

				/// <summary>
				/// The speed of sound at sea level is 340m/s = 34000cm/s = 34cm/ms
				/// </summary>
				public static double ToDistance(TimeSpan time)
				{
					// Negative time returns double.MinValue as an out-of-range marker, not a
					// distance.
					if (time < TimeSpan.Zero)
					{
						return double.MinValue;
					}
					// Metres at 340 m/s: 10 ms gives 3.4. This is the full path length; nothing is
					// halved.
					return (time.TotalMilliseconds * 340D / 1000D);
				}

				#endregion
			}
		}

		#endregion
	}
}
