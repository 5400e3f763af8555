using System;
using System.Collections.Generic;
using System.Text;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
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

		[Fact]
		public void PlansGridPowerFromPricesAndDemand()
		{
			using (LogicSchema s = new LogicSchema(fb =>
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
			}))
			{
				// Cheap for the next 12 hours, dear for the 12 after; 1 kWh of demand each hour.
				Save(TimetableManager.GetTimetableFilename("ENTSOE", "10YAT-APG------L1.PT60M", "setPrice"), "10YAT-APG------L1", "EUR/MWh", i => i % 24 < 12 ? 50 : 300);
				Save(TimetableManager.GetTimetableFilename("house-demand"), "house", "kWh", i => 1);
				s.Schema.SchemaTimeZone = TimeZoneInfo.Utc;
				s.Start();
				PowerOptimizerPortMfc port = s.Port<PowerOptimizerPortMfc>(2);
				PortConnector first = port.FindConnector(32);
				// Without the storage level and the import limit nothing is planned.
				Assert.True(LogicSchema.WaitFor(() => first.Value.NullReason == NullReasons.MissingArguments, 8000));
				Assert.Equal(port.Current.Min, port.Current.Value.Value);
				port.FindConnector((byte)C.CurEnergyInStorageKWH).Value = 5;
				port.FindConnector((byte)C.GridImportLimitKW).Value = 10;
				// 5 s after the last change the plan is made.
				Assert.True(LogicSchema.WaitFor(() => first.Value.HasValue, 8000), port.FindConnector((byte)C.StatusPrices).Value.ToString());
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
	}
}
