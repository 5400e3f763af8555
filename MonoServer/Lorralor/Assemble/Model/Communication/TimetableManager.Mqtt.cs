using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lorralor.Assemble.Model.Compatibility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Velvodor.MQTTBase;

namespace Lorralor.Assemble.Model.Communication
{
	/// <summary>
	/// Timetables that arrive or leave over MQTT.
	/// </summary>
	public static partial class TimetableManager
	{
		/// <summary>
		/// A timetable in its JSON form; null with the reason in error when the text is none.
		/// </summary>
		public static Timetable DeserializeTimetableFromString(string json, StringBuilder error)
		{
			try
			{
				Timetable timetable = JsonConvert.DeserializeObject<Timetable>(json);
				if (timetable == null || timetable.Schedules == null)
				{
					error.Append("Status: message has no schedule");
					return null;
				}
				return timetable;
			}
			catch (Exception ex)
			{
				error.Append(ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Power set points {"powerDatas":[{"timestamp":..,"power":..},..]} as a timetable whose
		/// values are the powers; null with the reason in error.
		/// </summary>
		public static Timetable DeserializeTimetableFromPowerDatas(string json, StringBuilder error)
		{
			try
			{
				JArray powerDatas = JObject.Parse(json)["powerDatas"] as JArray;
				if (powerDatas == null)
				{
					error.Append("Status: message has no powerDatas");
					return null;
				}
				return new Timetable
				{
					Timestamp = DateTime.UtcNow,
					Schedules = powerDatas.Select(p => new Schedule { Timestamp = (DateTime)p["timestamp"], Value = (double?)p["power"] }).ToList()
				};
			}
			catch (Exception ex)
			{
				error.Append(ex.Message);
				return null;
			}
		}

		/// <summary>
		/// The JSON text of a timetable without schedules.
		/// </summary>
		public static string GetEmptyTimetable(string device, string unit)
		{
			return SerializeTimetable(new Timetable { Timestamp = DateTime.UtcNow, Device = device, Unit = unit, Schedules = new List<Schedule>() });
		}

		/// <summary>
		/// Relative entries [[start-time, end-time, value], ..] (minutes from now) saved as the
		/// timetable of the item: the value from start on, no value from end on. The result text
		/// goes to status.
		/// </summary>
		public static bool ParseAndSaveTimetable(string value, StringBuilder status, string filename, IMQTTIOItem item, bool trace)
		{
			DateTime now = DateTime.UtcNow;
			List<Schedule> schedules = new List<Schedule>();
			double[][] entries = JsonConvert.DeserializeObject<double[][]>(value);
			foreach (double[] entry in entries)
			{
				if (entry.Length < 3)
				{
					status.Append("Expected format: [[start-time, end-time, com-value]]");
					return false;
				}
				// An entry that starts where the one before ends replaces its end.
				schedules.RemoveAll(s => s.Timestamp == now.AddMinutes(entry[0]));
				schedules.Add(new Schedule { Timestamp = now.AddMinutes(entry[0]), Value = entry[2] });
				schedules.Add(new Schedule { Timestamp = now.AddMinutes(entry[1]) });
			}
			Timetable timetable = new Timetable { Timestamp = now, Device = item.ItemName, Schedules = schedules.OrderBy(s => s.Timestamp).ToList() };
			if (!SaveTimetable(timetable, status, filename, null, false))
			{
				return false;
			}
			if (trace)
			{
				LogMfc.Debug("Timetable saved: " + filename);
			}
			status.Append(entries.Length + " entries saved");
			return true;
		}
	}
}
