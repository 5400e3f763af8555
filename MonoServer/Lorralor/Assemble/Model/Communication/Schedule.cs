using System;
using Newtonsoft.Json;

namespace Lorralor.Assemble.Model.Communication
{
	/// <summary>
	/// One entry of a timetable: from Timestamp on, Value applies (null: no value).
	/// </summary>
	public class Schedule
	{
		[JsonProperty("timestamp")]
		public DateTime Timestamp { get; set; }

		[JsonProperty("value")]
		public double? Value { get; set; }
	}
}
