using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Logic;
using Xunit;

namespace Tests.Logic
{
	[Collection("Schema")]
	public class LocalTimeTests
	{
		[Fact]
		public void PeriodsAreLabelledInTheSchemaTimeZone()
		{
			using (TestSchema s = new TestSchema(fb => fb.AddPort(new LocalTimePortMfc(fb, 1))))
			{
				// A fixed offset with no daylight saving keeps the labels the same on every date.
				s.Schema.SchemaTimeZone = TimeZoneInfo.CreateCustomTimeZone("UTC+2", TimeSpan.FromHours(2), "UTC+2", "UTC+2");
				s.Start();
				LocalTimePortMfc port = s.Port<LocalTimePortMfc>(1);
				PortConnector first = port.FindConnector((byte)LocalTimePortMfc.Connectors.Times);
				// With 60-minute periods, Times + 24 is the first period of tomorrow.
				PortConnector tomorrow = port.FindConnector((byte)LocalTimePortMfc.Connectors.Times + 24);
				PortConnector afterTomorrow = port.FindConnector((byte)LocalTimePortMfc.Connectors.Times + 48);
				PortConnector period = port.FindConnector((byte)LocalTimePortMfc.Connectors.CurrentPeriod);
				// From period 0 (UTC midnight) in hours, as local time two hours ahead.
				Assert.True(TestSchema.WaitFor(() => first.Value.IsString && first.Value.ToString() == "02:00", 3000), first.Value.ToString());
				Assert.Equal("02:00", tomorrow.Value.ToString());
				// MaxDays 1: no label beyond tomorrow.
				Assert.False(afterTomorrow.Value.IsString);
				DateTime utc = DateTime.UtcNow;
				// Periods count from UTC midnight.
				Assert.Equal((double)utc.Hour, period.Value.Value);
				Assert.Equal(utc.AddHours(2).ToString("HH") + ":00", port.Current.Value.ToString());
				// A format that is not one falls back to HH:mm.
				port.FindConnector((byte)LocalTimePortMfc.Connectors.Format).Value = new DoubleN("%");
				// With 30-minute periods, Times + 1 is 00:30 UTC, which is 02:30 local.
				port.FindConnector((byte)LocalTimePortMfc.Connectors.MinutesOfPeriod).Value = 30;
				PortConnector second = port.FindConnector((byte)LocalTimePortMfc.Connectors.Times + 1);
				Assert.True(TestSchema.WaitFor(() => second.Value.ToString() == "02:30", 3000), second.Value.ToString());
			}
		}
	}
}
