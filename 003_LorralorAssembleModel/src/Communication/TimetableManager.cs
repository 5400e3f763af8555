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
	public static class TimetableManager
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
