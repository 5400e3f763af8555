using System;
using System.Collections.Generic;
using System.Globalization;
using Lorralor.Assemble.Model.Ports.Logic;

namespace Lorralor.Assemble.Model.Connect
{
	/// <summary>
	/// What the logic ports ask of their schema: its time zone and region, the time grid of the
	/// day, and the balancer groups of balance masters and clients.
	/// </summary>
	public partial class SchemaMfc
	{
		public TimeZoneInfo SchemaTimeZone = TimeZoneInfo.Local;
		public string TwoLetterISORegionName = RegionInfo.CurrentRegion.TwoLetterISORegionName;

		private readonly List<IBalanceClient> balanceClients = new List<IBalanceClient>();
		private readonly List<IBalanceMaster> balanceMasters = new List<IBalanceMaster>();

		/// <summary>
		/// The day runs from UTC midnight; both values are UTC.
		/// </summary>
		public void GetBeginOfDayAndCurrentTime(out DateTime beginOfDayUtc, out DateTime currentTimeUtc)
		{
			currentTimeUtc = DateTime.UtcNow;
			beginOfDayUtc = currentTimeUtc.Date;
		}

		private DateTime GetLocalTimeOfPeriod(int period, int minutesOfPeriod)
		{
			GetBeginOfDayAndCurrentTime(out DateTime beginOfDayUtc, out DateTime _);
			return TimeZoneInfo.ConvertTimeFromUtc(beginOfDayUtc.AddMinutes((double)period * minutesOfPeriod), SchemaTimeZone);
		}

		/// <summary>
		/// The start of the period in the schema's time zone, in the given format. With maxDays
		/// of 0 or more, a period that starts after that many days past today gets no label.
		/// </summary>
		public string GetConnectorLabelTime(int period, int minutesOfPeriod, string format, int maxDays)
		{
			GetBeginOfDayAndCurrentTime(out DateTime beginOfDayUtc, out DateTime _);
			if (maxDays >= 0 && beginOfDayUtc.AddMinutes((double)period * minutesOfPeriod) >= beginOfDayUtc.AddDays(maxDays + 1))
			{
				return string.Empty;
			}
			return GetLocalTimeOfPeriod(period, minutesOfPeriod).ToString(format, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Day-ahead prices reach at most to the end of tomorrow, local time.
		/// </summary>
		public bool IsLocalTimeOfPeriodBeforeDayAfterTomorrow(int period, int minutesOfPeriod)
		{
			DateTime localToday = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, SchemaTimeZone).Date;
			return GetLocalTimeOfPeriod(period, minutesOfPeriod) < localToday.AddDays(2);
		}

		public IEnumerable<IBalanceClient> BalanceClients
		{
			get
			{
				lock (balanceClients)
				{
					return balanceClients.ToArray();
				}
			}
		}

		/// <summary>
		/// Registers the client with its balancer; the masters of the old and new balancer
		/// compute again.
		/// </summary>
		public void ActivateBalanceClient(IBalanceClient client)
		{
			int? old;
			lock (balanceClients)
			{
				if (!balanceClients.Contains(client)) balanceClients.Add(client);
				old = client.ActiveBalancerId;
				client.ActiveBalancerId = client.BalancerId;
			}
			if (old != client.BalancerId) Rebalance(old);
			Rebalance(client.BalancerId);
		}

		public void RemoveBalanceClient(IBalanceClient client)
		{
			int? old;
			lock (balanceClients)
			{
				if (!balanceClients.Remove(client)) return;
				old = client.ActiveBalancerId;
				client.ActiveBalancerId = null;
			}
			Rebalance(old);
		}

		public void RebalanceClient(IBalanceClient client)
		{
			Rebalance(client.ActiveBalancerId);
		}

		public void ActivateBalanceMaster(IBalanceMaster master)
		{
			lock (balanceMasters)
			{
				if (!balanceMasters.Contains(master)) balanceMasters.Add(master);
			}
		}

		public void RemoveBalanceMaster(IBalanceMaster master)
		{
			lock (balanceMasters)
			{
				balanceMasters.Remove(master);
			}
		}

		private void Rebalance(int? balancerId)
		{
			if (balancerId == null) return;
			IBalanceMaster[] masters;
			lock (balanceMasters)
			{
				masters = balanceMasters.ToArray();
			}
			foreach (IBalanceMaster master in masters)
			{
				if (master.BalancerId == balancerId) master.ComputeResult();
			}
		}
	}
}
