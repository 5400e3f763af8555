using System;
using System.IO;
using System.Text;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Ports;
using Newtonsoft.Json;

namespace Lorralor.Assemble.Model.Communication
{
	/// <summary>
	/// Timetables kept as JSON files in the Timetables folder of the schema directory.
	/// </summary>
	/// <summary>
	/// How a timetable port reads its table: times of each day, a rolling table, or fixed dates.
	/// </summary>
	public enum TimetableMethods
	{
		DailyTimes,
		Rolling,
		Fixed,
	}

	public static partial class TimetableManager
	{
		public static string GetTimetableFilename(string prefix, string device, string method)
		{
			string name = string.Join("_", new[] { prefix, device, method });
			foreach (char c in Path.GetInvalidFileNameChars())
			{
				name = name.Replace(c, '-');
			}
			return Path.Combine(FlashMfc.SchemaDirectoryName, "Timetables", name + ".json");
		}

		/// <summary>
		/// The file of the table named prefix_device_method, which is also given as tableName.
		/// </summary>
		public static string GetTimetableFilename(string prefix, string device, string method, out string tableName)
		{
			tableName = string.Join("_", new[] { prefix, device, method });
			return GetTimetableFilename(prefix, device, method);
		}

		/// <summary>
		/// The file of a table given by its whole name.
		/// </summary>
		public static string GetTimetableFilename(string tableName)
		{
			foreach (char c in Path.GetInvalidFileNameChars())
			{
				tableName = tableName.Replace(c, '-');
			}
			return Path.Combine(FlashMfc.SchemaDirectoryName, "Timetables", tableName + ".json");
		}

		public static string GetTimetableMethodName(TimetableMethods method)
		{
			return method.ToString();
		}

		/// <summary>
		/// Reads the timetable file; null when there is none. Text that is no timetable throws.
		/// </summary>
		public static Timetable LoadTimetable(string filename, StringBuilder error, PortBaseMfc port = null)
		{
			if (!File.Exists(filename))
			{
				error.Append(" " + Path.GetFileName(filename) + " missing");
				return null;
			}
			Timetable timetable = JsonConvert.DeserializeObject<Timetable>(File.ReadAllText(filename));
			if (timetable != null && timetable.Schedules == null)
			{
				timetable.Schedules = new System.Collections.Generic.List<Schedule>();
			}
			if (port != null && port.Trace)
			{
				MsgMfc.SendTraceMessage(port, "Timetable loaded: " + filename);
			}
			return timetable;
		}

		public static string SerializeTimetable(Timetable timetable)
		{
			return JsonConvert.SerializeObject(timetable);
		}

		/// <summary>
		/// Minutes from the first entry to the second (the period length) and over the whole table
		/// including its last period; at least two entries are needed.
		/// </summary>
		public static void GetDeltaTotalMinutes(Timetable timetable, out double deltaMinutes, out double totalMinutes)
		{
			DateTime first = timetable.Schedules[0].Timestamp;
			DateTime last = timetable.Schedules[timetable.Schedules.Count - 1].Timestamp;
			deltaMinutes = (timetable.Schedules[1].Timestamp - first).TotalMinutes;
			totalMinutes = (last - first).TotalMinutes + deltaMinutes;
		}

		/// <summary>
		/// Drops the entries before the start of the day and writes the file again when any were
		/// dropped.
		/// </summary>
		public static void RemoveOldSchedulesAndSave(Timetable timetable, DateTime startOfDay, string filename, StringBuilder error)
		{
			if (timetable.Schedules.RemoveAll(s => s.Timestamp < startOfDay) > 0)
			{
				SaveTimetable(timetable, error, filename, null, false);
			}
		}

		/// <summary>
		/// Writes the timetable; a failure is added to error and the result is false.
		/// </summary>
		public static bool SaveTimetable(Timetable timetable, StringBuilder error, string filename, PortBaseMfc port, bool trace)
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(filename));
				File.WriteAllText(filename, JsonConvert.SerializeObject(timetable));
				if (trace)
				{
					MsgMfc.SendTraceMessage(port, "Timetable saved: " + filename);
				}
				return true;
			}
			catch (Exception ex)
			{
				error.Append(ex.Message);
				return false;
			}
		}
	}
}
