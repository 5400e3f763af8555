using System;
using System.Text;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Awattar;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Logic;
using Xunit;

namespace Tests.Logic
{
	/// <summary>
	/// Runs one at a time with the other Schema tests, which matters because static settings are
	/// changed below.
	/// </summary>
	[Collection("Schema")]
	public class AwattarTests
	{
		/// <summary>
		/// 48 hourly prices from UTC midnight: 10, 11, ... 57.
		/// </summary>
		private static string Prices(DateTime day)
		{
			StringBuilder json = new StringBuilder("{\"object\":\"list\",\"data\":[");
			for (int i = 0; i < 48; i++)
			{
				// day has Kind Utc, so the offset is zero and the timestamps are UTC milliseconds.
				long start = new DateTimeOffset(day.AddHours(i)).ToUnixTimeMilliseconds();
				if (i > 0) json.Append(',');
				// Each price lasts 3600000 ms, one hour. Hour 47 costs 57.
				json.Append("{\"start_timestamp\":" + start + ",\"end_timestamp\":" + (start + 3600000) + ",\"marketprice\":" + (10 + i) + ",\"unit\":\"Eur/MWh\"}");
			}
			return json.Append("],\"url\":\"/at/v1/marketdata\"}").ToString();
		}

		[Fact]
		public void PricesFromThePriceServiceFillTheHours()
		{
			DateTime day = DateTime.UtcNow.Date;
			using (PriceServiceStandIn service = new PriceServiceStandIn { Body = Prices(day) })
			using (TlsCheckStandIn tls = new TlsCheckStandIn())
			using (TestSchema s = new TestSchema(fb => fb.AddPort(new AwattarPortMfc(fb, 1))))
			{
				GlobalsMfc.SYMON_SERVER_HOSTNAME = "127.0.0.1";
				AwattarService.AustrianUrl = service.Url;
				AwattarService.GermanUrl = service.Url;
				// In UTC the hour index equals DateTime.UtcNow.Hour.
				s.Schema.SchemaTimeZone = TimeZoneInfo.Utc;
				s.Start();
				AwattarPortMfc port = s.Port<AwattarPortMfc>(1);
				PortConnector current = port.FindConnector((byte)AwattarPortMfc.Connectors.CurrentPrice);
				PortConnector hours = port.FindConnector((byte)AwattarPortMfc.Connectors.AvailableHours);
				PortConnector percent = port.FindConnector((byte)AwattarPortMfc.Connectors.CurrentPricePercent);
				Assert.True(TestSchema.WaitFor(() => hours.Value.HasValue && hours.Value.Value == 48 && percent.Value.HasValue, 5000));
				int hour = DateTime.UtcNow.Hour;
				Assert.Equal(10.0 + hour, current.Value.Value);
				// Current at Max marks a successful fetch.
				Assert.Equal(port.Current.Max, port.Current.Value.Value);
				for (int i = 0; i < 48; i++)
				{
					Assert.Equal(10.0 + i, port.FindConnector((byte)((byte)AwattarPortMfc.Connectors.HourlyPrices + i)).Value.Value);
				}
				// The window runs from the current hour to the end of the 48 hours.
				Assert.Equal(10.0 + hour, port.FindConnector((byte)AwattarPortMfc.Connectors.MinPrice).Value.Value);
				Assert.Equal(57.0, port.FindConnector((byte)AwattarPortMfc.Connectors.MaxPrice).Value.Value);
				// The highest price, 57, is at hour 47.
				Assert.Equal(47.0, port.FindConnector((byte)AwattarPortMfc.Connectors.MaxHour).Value.Value);
				// The current price 10 + hour is the lowest in the window, so it sits at 0 %.
				Assert.Equal(0.0, percent.Value.Value);
				// The prices are kept in the port's timetable file, written after the connectors.
				Timetable saved = null;
				// Loading returns null until the file has been written.
				Assert.True(TestSchema.WaitFor(() => (saved = TimetableManager.LoadTimetable(TimetableManager.GetTimetableFilename("-1704935790", "-1704935784", "-1704935798"), new StringBuilder())) != null, 2000));
				Assert.Equal(48, saved.Schedules.Count);
				// The timestamp is converted back to UTC to compare it with day + 47 h.
				Assert.Equal(day.AddHours(47), saved.Schedules[47].Timestamp.ToUniversalTime());
				Assert.Equal(57.0, saved.Schedules[47].Value);
			}
		}

		[Fact]
		public void AnswersWithoutPricesGiveNoList()
		{
			using (PriceServiceStandIn service = new PriceServiceStandIn { Body = "{\"object\":\"list\",\"data\":[]}" })
			{
				AwattarWebServiceClient client = new AwattarWebServiceClient(service.Url);
				// An empty data list gives null, not an empty list.
				Assert.Null(client.InvokeService());
				service.Body = "<html>maintenance</html>";
				// A body that is not JSON also gives null.
				Assert.Null(client.InvokeService());
				service.Body = Prices(DateTime.UtcNow.Date);
				Assert.Equal(48, client.InvokeService().Count);
			}
		}
	}
}
