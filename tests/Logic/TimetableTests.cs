using System;
using System.Collections.Generic;
using System.Text;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Ports.Logic;
using Xunit;

namespace Tests.Logic
{
	[Collection("Schema")]
	public class TimetableTests
	{
		[Fact]
		public void TimetableFileValuesReachTheSlotOutputs()
		{
			using (TestSchema s = new TestSchema(fb =>
			{
				TimetablePortMfc tt = new TimetablePortMfc(fb, 1);
				fb.AddPort(tt);
				tt.TimetablePrefix.Value = new DoubleN("timetable");
				tt.Device.Value = new DoubleN("boiler");
				tt.Method.Value = new DoubleN("DailyTimes");
				// Four outputs, one fewer than the five slots saved, so the last slot only counts
				// toward the total minutes.
				tt.ConnectorCount = 4;
			}))
			{
				// Five 15 minute slots from the current one: 1, 2, 3, 4, 5.
				DateTime now = DateTime.UtcNow;
				// Floors to the 15 minute slot: 10:37 is 637 min, 637 / 15 * 15 = 630, giving
				// 10:30.
				DateTime slot = now.Date.AddMinutes((int)now.TimeOfDay.TotalMinutes / 15 * 15);
				Timetable table = new Timetable { Device = "boiler", Unit = "degC", Schedules = new List<Schedule>() };
				for (int i = 0; i < 5; i++)
				{
					table.Schedules.Add(new Schedule { Timestamp = slot.AddMinutes(15 * i), Value = i + 1 });
				}
				string file = TimetableManager.GetTimetableFilename("timetable", "boiler", "DailyTimes");
				// The file is saved before Start so that the port finds it when the schema starts.
				Assert.True(TimetableManager.SaveTimetable(table, new StringBuilder(), file, null, false));
				s.Start();
				TimetablePortMfc port = s.Port<TimetablePortMfc>(1);
				Assert.Equal(4, port.TimeValues.Length);
				// On failure, the message shows the port's Current value.
				Assert.True(TestSchema.WaitFor(() => port.TimeValues[3].Value.HasValue, 3000), port.Current.Value.ToString());
				for (int i = 0; i < 4; i++)
				{
					Assert.Equal(i + 1.0, port.TimeValues[i].Value.Value);
				}
				Assert.Equal(15.0, port.FindConnector((byte)TimetablePortMfc.Connectors.HasDeltaMinutes).Value.Value);
				// Five slots of 15 min span 75 min.
				Assert.Equal(75.0, port.FindConnector((byte)TimetablePortMfc.Connectors.HasTotalMinutes).Value.Value);
				// Another device whose table does not exist: no values.
				port.Device.Value = new DoubleN("missing");
				Assert.True(TestSchema.WaitFor(() => port.TimeValues[0].Value.NullReason == NullReasons.NoData, 3000), port.Current.Value.ToString());
				// A table that starts in two hours has no value for the slots before.
				Timetable later = new Timetable { Device = "later", Unit = "degC", Schedules = new List<Schedule> { new Schedule { Timestamp = slot.AddHours(2), Value = 9 } } };
				Assert.True(TimetableManager.SaveTimetable(later, new StringBuilder(), TimetableManager.GetTimetableFilename("timetable", "later", "DailyTimes"), null, false));
				port.Device.Value = new DoubleN("later");
				// Slots before the first entry are marked Overflow, not NoData.
				Assert.True(TestSchema.WaitFor(() => port.TimeValues[0].Value.NullReason == NullReasons.Overflow, 3000), port.TimeValues[0].Value.ToString());
			}
		}
	}
}
