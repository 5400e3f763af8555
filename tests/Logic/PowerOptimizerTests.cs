using System;
using System.Collections.Generic;
using System.Text;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Logic;
using Xunit;
using C = Lorralor.Assemble.Model.Ports.Logic.PowerOptimizerPortMfc.Connectors;

namespace Tests.Logic
{
	[Collection("Schema")]
	public class PowerOptimizerTests
	{
		private static void Save(string file, string device, string unit, Func<int, double> value)
		{
			// The plan starts at the current hour, so the timetable does too.
			DateTime now = DateTime.UtcNow;
			DateTime hour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
			Timetable table = new Timetable { Device = device, Unit = unit, Schedules = new List<Schedule>() };
			for (int i = 0; i < 48; i++)
			{
				table.Schedules.Add(new Schedule { Timestamp = hour.AddHours(i), Value = value(i) });
			}
			Assert.True(TimetableManager.SaveTimetable(table, new StringBuilder(), file, null, false));
		}

		/// <summary>
		/// ENTSO-E prices feed a power optimizer of 24 hours with a storage of 1..10 kWh charged at
		/// up to 3 kW; prices are cheap for the next 12 hours, dear for the 12 after, and the
		/// demand is 1 kWh each hour.
		/// </summary>
		private static PowerOptimizerPortMfc Build(FunctionBlockMfc fb)
		{
			EntsoEPortMfc prices = new EntsoEPortMfc(fb, 1);
			fb.AddPort(prices);
			PowerOptimizerPortMfc optimizer = new PowerOptimizerPortMfc(fb, 2);
			fb.AddPort(optimizer);
			optimizer.ConnectorCount = 24;
			optimizer.FindConnector((byte)C.TTDemands).Value = new DoubleN("house-demand");
			optimizer.FindConnector((byte)C.PriceLimitRAW).Value = 1000;
			optimizer.FindConnector((byte)C.MinEnergyInStorageKWH).Value = 1;
			optimizer.FindConnector((byte)C.MaxEnergyInStorageKWH).Value = 10;
			optimizer.FindConnector((byte)C.StorageChargeLimitKW).Value = 3;
			optimizer.FindConnector((byte)C.GridExportLimitKW).Value = 5;
			fb.Schema.Connect(prices.Current, optimizer.FindConnector((byte)C.ENTSOEPricesLink));
			return optimizer;
		}

		private static void SavePricesAndDemand(TestSchema s)
		{
			Save(TimetableManager.GetTimetableFilename("ENTSOE", "10YAT-APG------L1.PT60M", "setPrice"), "10YAT-APG------L1", "EUR/MWh", i => i % 24 < 12 ? 50 : 300);
			Save(TimetableManager.GetTimetableFilename("house-demand"), "house", "kWh", i => 1);
			s.Schema.SchemaTimeZone = TimeZoneInfo.Utc;
		}

		[Fact]
		public void PlansGridPowerFromPricesAndDemand()
		{
			using (TestSchema s = new TestSchema(fb => Build(fb)))
			{
				SavePricesAndDemand(s);
				s.Start();
				PowerOptimizerPortMfc port = s.Port<PowerOptimizerPortMfc>(2);
				PortConnector first = port.FindConnector(32);
				// Without the storage level and the import limit nothing is planned.
				Assert.True(TestSchema.WaitFor(() => first.Value.NullReason == NullReasons.MissingArguments, 8000));
				Assert.Equal(port.Current.Min, port.Current.Value.Value);
				port.FindConnector((byte)C.CurEnergyInStorageKWH).Value = 5;
				port.FindConnector((byte)C.GridImportLimitKW).Value = 10;
				// 5 s after the last change the plan is made.
				Assert.True(TestSchema.WaitFor(() => first.Value.HasValue, 8000), port.FindConnector((byte)C.StatusPrices).Value.ToString());
				Assert.Equal(port.Current.Max, port.Current.Value.Value);
				for (int i = 0; i < 24; i++)
				{
					Assert.True(port.FindConnector((byte)(32 + i)).Value.HasValue);
				}
				double before = port.FindConnector((byte)C.CostBeforeOpt).Value.Value;
				double after = port.FindConnector((byte)C.CostAfterOpt).Value.Value;
				// The storage moves energy from cheap to dear hours.
				Assert.True(after < before, before + " " + after);
			}
		}

		/// <summary>
		/// A timetable linked as the summer high-power table is on from the next hour for 5 hours:
		/// the plan keeps to the high-power import limit there and charges at full power outside.
		/// </summary>
		[Fact]
		public void TimetableOnHoursKeepTheHighPowerLimit()
		{
			using (TestSchema s = new TestSchema(fb =>
			{
				PowerOptimizerPortMfc optimizer = Build(fb);
				optimizer.FindConnector((byte)C.CurEnergyInStorageKWH).Value = 1;
				optimizer.FindConnector((byte)C.GridImportLimitKW).Value = 10;
				optimizer.FindConnector((byte)C.HighPowerGridImportLimitKW).Value = 1;
				optimizer.FindConnector((byte)C.HighPowerTTActive).Value = 2;
				TimetablePortMfc peak = new TimetablePortMfc(fb, 3);
				fb.AddPort(peak);
				peak.TimetablePrefix.Value = new DoubleN("timetable");
				peak.Device.Value = new DoubleN("peak");
				peak.Method.Value = new DoubleN("DailyTimes");
				fb.Schema.Connect(peak.Current, optimizer.FindConnector((byte)C.HighPowerSummerTTLinks));
			}))
			{
				SavePricesAndDemand(s);
				Save(TimetableManager.GetTimetableFilename("timetable", "peak", "DailyTimes"), "peak", "", i => i >= 1 && i < 6 ? 1 : 0);
				s.Start();
				PowerOptimizerPortMfc port = s.Port<PowerOptimizerPortMfc>(2);
				// The plan is made 5 s after the last change of its inputs.
				Assert.True(TestSchema.WaitFor(() => port.FindConnector(32).Value.HasValue, 20000));
				double outside = 0;
				for (int i = 0; i < 12; i++)
				{
					double kw = port.FindConnector((byte)(32 + i)).Value.Value;
					if (i >= 1 && i < 6)
					{
						Assert.True(kw <= 1, "hour " + i + ": " + kw);
					}
					else
					{
						outside = Math.Max(outside, kw);
					}
				}
				Assert.True(outside > 1);
			}
		}
	}
}
