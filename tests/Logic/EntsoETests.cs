/*
 * Checks the price port end to end against a 48-hour hourly timetable that is saved to file before
 * the schema starts. With the schema running in UTC, the test compares the port's output
 * connectors and its PriceScheduleChanged event with values worked out from that table. It then
 * writes to input connectors and checks how the port reacts. The byte constants are the connector
 * ids passed to FindConnector.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Logic;
using Xunit;

namespace Tests.Logic
{
	[Collection("Schema")]
	public class EntsoETests
	{
		private const byte CurrentPrice = 0x12, CurrentPercent = 0x13, CurrentRange = 0x14, MinPrice = 0x15, MaxPrice = 0x16,
			MinPeriod = 0x17, MaxPeriod = 0x18, CurrentPeriod = 0x19, FromPeriod = 0x10, NumberOfPeriods = 0x11, EICCode = 0xFE;

		[Fact]
		public void PricesOfTheAreaFileArePublished()
		{
			using (TestSchema s = new TestSchema(fb => fb.AddPort(new EntsoEPortMfc(fb, 1))))
			{
				// Hourly day-ahead prices from UTC midnight for two days: 50, 51, ... 97.
				DateTime day = DateTime.UtcNow.Date;
				Timetable table = new Timetable { Device = "10YAT-APG------L1", Unit = "EUR/MWh", Schedules = new List<Schedule>() };
				for (int i = 0; i < 48; i++)
				{
					table.Schedules.Add(new Schedule { Timestamp = day.AddHours(i), Value = 50 + i });
				}
				string file = TimetableManager.GetTimetableFilename("ENTSOE", "10YAT-APG------L1.PT60M", "setPrice");
				// The table must be saved before Start, because the port is expected to show these
				// prices as soon as it runs.
				Assert.True(TimetableManager.SaveTimetable(table, new StringBuilder(), file, null, false));
				// With UTC as the schema time zone, the current period index equals
				// DateTime.UtcNow.Hour, which the asserts below rely on.
				s.Schema.SchemaTimeZone = TimeZoneInfo.Utc;
				EntsoEPriceScheduleChangedEventArgs published = null;
				EntsoEPortMfc port = s.Port<EntsoEPortMfc>(1);
				// Subscribed before Start so that an event raised during start-up is still
				// captured.
				port.PriceScheduleChanged += (sender, e) => published = e;
				s.Start();
				PortConnector current = port.FindConnector(CurrentPrice);
				// The failure message prints port.Current, so a timeout shows why no value
				// arrived.
				Assert.True(TestSchema.WaitFor(() => current.Value.HasValue, 4000), port.Current.Value.ToString());
				int hour = DateTime.UtcNow.Hour;
				Assert.Equal(50.0 + hour, current.Value.Value);
				Assert.Equal((double)hour, port.FindConnector(CurrentPeriod).Value.Value);
				Assert.Equal(50.0, port.FindConnector(MinPrice).Value.Value);
				Assert.Equal(97.0, port.FindConnector(MaxPrice).Value.Value);
				Assert.Equal(0.0, port.FindConnector(MinPeriod).Value.Value);
				Assert.Equal(47.0, port.FindConnector(MaxPeriod).Value.Value);
				// Example at 10 UTC: the price is 60, and the percent is (60 - 50) / (97 - 50) *
				// 100 = 10 / 47 * 100 ≈ 21.3, so the range is 1. At 40 UTC the percent is ≈ 85.1,
				// so the range is 3.
				double percent = hour / 47.0 * 100;
				Assert.Equal(percent, port.FindConnector(CurrentPercent).Value.Value, 1);
				Assert.Equal(percent <= 30 ? 1.0 : percent >= 70 ? 3.0 : 2.0, port.FindConnector(CurrentRange).Value.Value);
				// No price beyond tomorrow.
				Assert.Equal(NullReasons.Unknown, port.Prices[48].Value.NullReason);
				Assert.True(TestSchema.WaitFor(() => published != null, 2000));
				// The table is hourly, so each period is 60 minutes long, and Schedules[1] is the
				// second saved hour.
				Assert.Equal(60, published.MinutesOfPeriod);
				Assert.Equal(day.AddHours(1), published.Schedules[1].Timestamp);
				Assert.Equal(51.0, published.Schedules[1].Value);
				// A window of the current period alone: its price is both minimum and maximum, at 0 percent.
				port.FindConnector(FromPeriod).Value = hour;
				port.FindConnector(NumberOfPeriods).Value = 1;
				Assert.True(TestSchema.WaitFor(() => port.FindConnector(MaxPrice).Value.Value == 50.0 + hour && port.FindConnector(CurrentPercent).Value.Value == 0, 3000), port.FindConnector(CurrentPercent).Value.ToString());
				// An area code that is not known is put back.
				PortConnector eic = port.FindConnector(EICCode);
				eic.Value = new DoubleN("10XX-UNKNOWN----");
				// The restored code is polled for up to two seconds rather than read straight
				// after the write.
				Assert.True(TestSchema.WaitFor(() => eic.Value.ToString() == "10YAT-APG------L1", 2000), eic.Value.ToString());
			}
		}
	}
}
