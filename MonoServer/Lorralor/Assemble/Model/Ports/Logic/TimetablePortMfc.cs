/*
 * Publishes values from a timetable file onto a row of numeric time connectors, one per time slot,
 * and refreshes them on a one-shot timer. The prefix, device and method parameters choose the
 * file. The file is reloaded when a parameter other than the slot settings changes, when a
 * FileSystemWatcher reports a change, or when its last-write time is newer than the last load.
 * Each tick writes a status text to Current, then aligns to slot boundaries of useDeltaMinutes,
 * shifted by UseStartFrom slots, and fills each time connector from the schedule entry in force at
 * that slot's start. ConfigType flips Current and the time connectors between input and output.
 */
using System.IO;

using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Communication;
using System;
using System.Text;
using System.Threading;

namespace Lorralor.Assemble.Model.Ports.Logic
{
	public class TimetablePortMfc : LogicPortBaseMfc, ISerializeMfc, IExternalID, ITimeRangeProvider
	{
		/// <summary>
		/// The byte values are connector IDs. Time connectors take 32 plus their index, as
		/// CreateTimeValueConnector shows.
		/// </summary>
		public enum Connectors : byte
		{
			Current = 1, Freigabe = 2,

			/// <summary>
			/// Members without a value count on from TimetablePrefix, so Device through
			/// UseStartFrom are 11 to 17, and Trigger is pinned at 19.
			/// </summary>
			TimetablePrefix = 10, Device, Method, Unit, UseDeltaMinutes, HasDeltaMinutes, HasTotalMinutes, UseStartFrom, Trigger = 19,

			TimeValues = 32
		}
		#region Felder

		// Feldindex
		// 1   Current        (AT)   ; read only
		// 2   Freigabe       (AE)   ; create when Fkt.OK
		// 10  Prefix         (EE)   ; create when Fkt.OK, Send2Flash
		// 11  Device         (EE)   ; create when Fkt.OK, Send2Flash
		// 12  Methode        (EE)   ; create when Fkt.OK, Send2Flash
		// 13  Unit           (AT)   ; read only
		// 14  UseDeltaMinutes  (EU+) ; create when Fkt.OK, Send2Flash
		// 15  HasDeltaMinutes  (AT)  ; read only
		// 16  HasTotalMinutes  (AT)  ; read only
		// 17  UseStartFrom   (EN)   ; create when Fkt.OK, Send2Flash
		// 19  Trigger        (E)    ; create when Fkt.OK
		// 32..  Time          (E)    ; create when Fkt.OK, config timetype

		public Connect.PortConnector[] TimeValues = new Connect.PortConnector[0];

		/// <summary>
		/// hasDeltaMinutes and hasTotalMinutes are read-only outputs, filled from
		/// TimetableManager.GetDeltaTotalMinutes when a loaded timetable has at least two entries,
		/// and set to Overflow otherwise.
		/// </summary>
		private Connect.PortConnector useDeltaMinutes, hasDeltaMinutes, hasTotalMinutes;

		/// <summary>
		/// Mirrors ConfigType == 0; new time connectors are created with the opposite direction.
		/// </summary>
		private bool currentIsInput = true;
		public Connect.PortConnector UseStartFrom, TimetablePrefix, Device, Method, Unit;
		private Connect.PortConnector trigger;
		/// <summary>
		/// The last loaded timetable; it is null while a parameter is missing, after a failed load,
		/// or after an exception during loading.
		/// </summary>
		private Communication.Timetable timetable;
		/// <summary>
		/// Starts true so that the first tick loads the file; the file watcher and non-slot
		/// parameter changes set it again.
		/// </summary>
		private bool reloadTimetable = true;
		/// <summary>
		/// Compared with the file's last-write time, so that a change the watcher did not report
		/// still triggers a reload.
		/// </summary>
		private DateTime lastLoadUtc = DateTime.MinValue;
		/// <summary>
		/// Created on the first load and pointed again at the file on every later load.
		/// </summary>
		private System.IO.FileSystemWatcher fileWatcher;
		private String externalId = string.Empty;
		#endregion

		public TimetablePortMfc(Connect.FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.Timetable)
		{
			ConfigChanged += OnConfigChanged;
			// The timer starts disabled and runs one-shot; only Reschedule, ConnectorValueChanged
			// and the tick itself arm it.
			timer = new System.Threading.Timer(OnTimerElapsed, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

			Current = new Connect.PortConnector(this, (byte)Connectors.Current, false, true, Connect.PortConnectorValueTypes.String);
			TimetablePrefix = new Connect.PortConnector(this, (byte)Connectors.TimetablePrefix, false, false, Connect.PortConnectorValueTypes.String);
			TimetablePrefix.CanChangeLimits = false;
			TimetablePrefix.Send2Flash = true;

			Device = new Connect.PortConnector(this, (byte)Connectors.Device, false, false, Connect.PortConnectorValueTypes.String);
			Device.CanChangeLimits = false;
			Device.Send2Flash = true;

			Method = new Connect.PortConnector(this, (byte)Connectors.Method, false, false, Connect.PortConnectorValueTypes.String);
			Method.CanChangeLimits = false;
			Method.Send2Flash = true;

			// Slot length in minutes, limited to 1..20160 and 15 by default; 0 is excluded because
			// the slot length is used as a divisor.
			useDeltaMinutes = new Connect.PortConnector(this, (byte)Connectors.UseDeltaMinutes, false, false, new Connect.PortConnectorValues(Connect.PortConnectorValueTypes.Number, 0, 1D, 20160D));
			useDeltaMinutes.AlternateValueTypes = new Connect.PortConnectorValueTypes[] { Connect.PortConnectorValueTypes.Number };
			useDeltaMinutes.CanChangeLimits = false;
			useDeltaMinutes.Send2Flash = true;
			useDeltaMinutes.Value = 15;

			// Number of whole slots to shift the first time connector forward; 0 starts at the
			// current slot.
			UseStartFrom = new Connect.PortConnector(this, (byte)Connectors.UseStartFrom, false, false, new Connect.PortConnectorValues(Connect.PortConnectorValueTypes.Number, 0, 0, 20160D));
			UseStartFrom.AlternateValueTypes = new Connect.PortConnectorValueTypes[] {Connect.PortConnectorValueTypes.Number};
			UseStartFrom.CanChangeLimits = false;
			UseStartFrom.Send2Flash = true;
			UseStartFrom.Value = 0;

			Unit = new Connect.PortConnector(this, (byte)Connectors.Unit, false, true, Connect.PortConnectorValueTypes.String);
			Unit.CanChangeLimits = false;
			Unit.Send2Flash = false;

			hasDeltaMinutes = new Connect.PortConnector(this, (byte)Connectors.HasDeltaMinutes, false, true, new Connect.PortConnectorValues(Connect.PortConnectorValueTypes.Number, 0, 0D, 20160D));
			hasDeltaMinutes.AlternateValueTypes = new Connect.PortConnectorValueTypes[] { Connect.PortConnectorValueTypes.Number };
			hasDeltaMinutes.CanChangeLimits = false;
			hasDeltaMinutes.Send2Flash = false;

			hasTotalMinutes = new Connect.PortConnector(this, (byte)Connectors.HasTotalMinutes, false, true, new Connect.PortConnectorValues(Connect.PortConnectorValueTypes.Number, 0, 0D, 20160D));
			hasTotalMinutes.AlternateValueTypes = new Connect.PortConnectorValueTypes[] { Connect.PortConnectorValueTypes.Number };
			hasTotalMinutes.CanChangeLimits = false;
			hasTotalMinutes.Send2Flash = false;

			// Den Trigger wollen wir offen lassen...
			trigger = new Connect.PortConnector(this, (byte)Connectors.Trigger, true, false, Connect.PortConnectorValueTypes.Number);
			trigger.AlternateValueTypes = new Connect.PortConnectorValueTypes[] { Connect.PortConnectorValueTypes.Number, Connect.PortConnectorValueTypes.Boolean };

			CanChangeConfig = false;

			ConnectorList.Add(Current);
			ConnectorList.Add(TimetablePrefix);
			ConnectorList.Add(Device);
			ConnectorList.Add(Method);
			ConnectorList.Add(Unit);
			ConnectorList.Add(useDeltaMinutes);
			ConnectorList.Add(hasDeltaMinutes);
			ConnectorList.Add(UseStartFrom);
			ConnectorList.Add(hasTotalMinutes);
			// The handler is subscribed before ConnectorCount is set to 1, so the setter's signal
			// runs OnConnectorCountChanged and builds TimeValues.
			ConnectorCountChanged += OnConnectorCountChanged;
			ConnectorCount = 1;
		}

		public String ExternalID
		{
			get { return externalId; }
			// Only when both the function block's and this port's external IDs are non-blank are
			// the file parameters derived. For example, "A" and "B" give Device "A\B" and the
			// prefix "timetable". Method is reset to DailyTimes unless it already names
			// DailyTimes, Rolling or Fixed.
			set
			{
				externalId = value;
				if (FunctionBlock != null && !String.IsNullOrWhiteSpace(FunctionBlock.ExternalID) && !String.IsNullOrWhiteSpace(externalId))
				{
					Device.Value = new DoubleN(FunctionBlock.ExternalID + @"\" + externalId);
					TimetablePrefix.Value = new DoubleN("timetable");
					String method = Method.Value.ToString();
					if (String.IsNullOrWhiteSpace(method) || (!method.Equals(TimetableManager.GetTimetableMethodName(TimetableMethods.DailyTimes)) && !method.Equals(TimetableManager.GetTimetableMethodName(TimetableMethods.Rolling)) && !method.Equals(TimetableManager.GetTimetableMethodName(TimetableMethods.Fixed))))
						Method.Value = new DoubleN(TimetableManager.GetTimetableMethodName(TimetableMethods.DailyTimes));
				}
			}
		}


		public override ushort ConnectorCount { get { return base.ConnectorCount; }
			set
			{
				// Signals only on a real change, so setting the same count does not rebuild the
				// time connectors.
				if (value != _connectorCount)
				{
					_connectorCount = value;
					SignalConnectorCountChanged();
				}
			}
		}
		#region Life Cycle

		private void OnConfigChanged(Object state)
		{
			// Reacts only when ConfigType differs from the last applied one.
			if (lastConfigType != ConfigType)
			{
				var hasconn = Current.IsConnected;
				if (!hasconn)
				{
					for (int i = 0; i < TimeValues.Length; ++i)
					{
						if (TimeValues[i]!=null && TimeValues[i].IsConnected)
						{
							hasconn = true;
							break;
						}
					}
					
				}
				// If Current or any time connector is wired, ConfigType is put back, so connected
				// connectors never change direction.
				if (hasconn)
				{
					ConfigType = lastConfigType;
					return;
				}
				else
				{
					lastConfigType = ConfigType;
				}
				// Outside schema loading, setting the count to 0 and later back to 1 drops and
				// recreates the time connectors, so CreateTimeValueConnector gives them the new
				// direction.
				if (!FunctionBlock.Schema.IsLoading)
				{
					ConnectorCount = 0; //remove everything
				}

				PortConnectorEntry oldCon = null;
				// During loading, Current's FB input/output flags are kept from its old list entry
				// and copied onto the entry created by the Remove/Add below.
				if (FunctionBlock.Schema.IsLoading)
					oldCon = ConnectorList.FindConnectorEntryByConID(Current.ConID);

				ConnectorList.Remove(Current);

				currentIsInput = (ConfigType == 0);
				Current.IsInput = currentIsInput;
				Current.IsOutput = !currentIsInput;

				// The time connectors always take the opposite direction to Current.
				for (int i = 0; i < TimeValues.Length; ++i)
				{
					TimeValues[i].IsInput = Current.IsOutput;
					TimeValues[i].IsOutput = Current.IsInput;
				}

				ConnectorList.Add(Current);
				if (!FunctionBlock.Schema.IsLoading)
				{
					ConnectorCount = 1; //add everything
				}
				else
				{
					if (oldCon != null)
					{
						var newCon = ConnectorList.FindConnectorEntryByConID(Current.ConID);
						newCon.IsFBInput = oldCon.IsFBInput;
						newCon.IsFBOutput = oldCon.IsFBOutput;
					}
				}
			}
		}

		public override void OnFreigabeChanged()
		{
			Reschedule(100);
		}

		/// <summary>
		/// Arms the one-shot timer with dueTime milliseconds and enables watcher events only while
		/// Freigabe is on and the schema is running; otherwise it stops both.
		/// </summary>
		private void Reschedule(Int32 dueTime)
		{
			PortMonitorEnter();
			try
			{
				if (FreigabeEuI && (FunctionBlock != null) && FunctionBlock.Schema.IsRunning)
				{
					if (fileWatcher != null)
						fileWatcher.EnableRaisingEvents = true;
					timer.Change(dueTime, System.Threading.Timeout.Infinite);
				}
				else
				{
					timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
					if (fileWatcher != null)
						fileWatcher.EnableRaisingEvents = false;
				}
			}
			finally
			{
				PortMonitorExit();
			}
		}

		private void DisposeFileWatcher()
		{
			if (fileWatcher != null)
			{
				fileWatcher.Changed -= OnTimetableFileChanged;
				fileWatcher.EnableRaisingEvents = false;
				fileWatcher.Dispose();
				fileWatcher = null;
			}
		}

		public override void SchemaStarted()
		{
			Reschedule(100);
		}

		public override void SchemaStopping()
		{
			Reschedule(100);
		}

		public override void Dispose()
		{
			// The watcher and timer are stopped and the event handlers detached before the
			// connectors are disposed.
			DisposeFileWatcher();
			timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
			ConfigChanged -= OnConfigChanged;
			ConnectorCountChanged -= OnConnectorCountChanged;

			DisposeConnectors(TimeValues);

			DisposeConnector(ref TimetablePrefix);
			DisposeConnector(ref Device);
			DisposeConnector(ref Method);
			DisposeConnector(ref Unit);
			DisposeConnector(ref useDeltaMinutes);
			DisposeConnector(ref hasDeltaMinutes);
			DisposeConnector(ref UseStartFrom);
			DisposeConnector(ref hasTotalMinutes);
			DisposeConnector(ref trigger);


			base.Dispose();
		}

		private void OnConnectorCountChanged(Object state)
		{
			// Grows or shrinks TimeValues to ConnectorCount, then schedules a fresh fill 100 ms
			// later.
			ManageMultiPortConnector(ref TimeValues, CreateTimeValueConnector);

			Reschedule(100);
		}

		private Connect.PortConnector CreateTimeValueConnector(Int32 address)
		{
			// Address n gets connector ID 32 + n, and its direction is the opposite of Current.
			return new Connect.PortConnector(this, (byte)((int)Connectors.TimeValues + address), !currentIsInput, currentIsInput, Connect.PortConnectorValueTypes.Number) { Send2Flash = false };
		}
		#endregion

		private void OnTimetableFileChanged(Object sender, System.IO.FileSystemEventArgs e)
		{
			LogMfc.Debug(string.Format("Timetable file changed: {0} ({1:o})", e.Name, DateTime.Now));
			// Only flags a reload. Each event resets the due time to one second, so a burst of
			// change events ends in a single reload.
			reloadTimetable = true;
			Reschedule(1000);
		}

		private void OnTimerElapsed(Object state)
		{
			// Returns before entering the monitor, so a tick that arrives after the schema stops
			// does not re-arm the timer.
			if (FunctionBlock == null || !FunctionBlock.Schema.IsRunning)
				return;
			PortMonitorEnter();
			var bRescheduled = false;
			try
			{
				var utc = DateTime.UtcNow;
				// Status text starting with the UTC time; the load steps append to it, and the
				// inner finally writes it to Current.
				var sb = new StringBuilder(utc.ToString("yyyy-MM-dd HH:mm:ss"));
				if (!TimetablePrefix.Value.HasValue)
				{
					sb.Append(", Prefix == null");
					timetable = null;
					return;
				}
				if (!Device.Value.HasValue)
				{
					sb.Append(", Device == null");
					timetable = null;
					return;
				}
				if (!Method.Value.HasValue)
				{
					sb.Append(", Method == null");
					timetable = null;
					return;
				}
				var secondsToAdd = 0;
				try
				{
					var prefix = TimetablePrefix.Value.ToString();
					var device = Device.Value.ToString();
					var method = Method.Value.ToString();
					var timetablefile = TimetableManager.GetTimetableFilename(prefix, device, method);
					// Without a pending reload, a last-write time newer than the last load still
					// forces one.
					if (!reloadTimetable)
					{
						if (System.IO.File.Exists(timetablefile))
						{
							var gmt = System.IO.File.GetLastWriteTimeUtc(timetablefile);
							if (lastLoadUtc < gmt)
								reloadTimetable = true;
						}
					}
					if (reloadTimetable)
					{
						lastLoadUtc = DateTime.UtcNow;

						timetable = TimetableManager.LoadTimetable(timetablefile, sb);
						if (fileWatcher==null)
						{
							fileWatcher = new System.IO.FileSystemWatcher();
							fileWatcher.Changed += OnTimetableFileChanged;
						}
						// The watcher is retargeted on every load, because the prefix, device or
						// method may now name a different file.
						fileWatcher.Path = System.IO.Path.GetDirectoryName(timetablefile);
						fileWatcher.Filter = System.IO.Path.GetFileName(timetablefile);
						fileWatcher.EnableRaisingEvents = (FreigabeEuI && (FunctionBlock != null) && FunctionBlock.Schema.IsRunning);
						if (timetable == null)
						{
							sb.Append(", Timetable == null");
							hasDeltaMinutes.Value = NullReasons.Overflow;
							hasTotalMinutes.Value = NullReasons.Overflow;
						}
						else
						{
							sb.Append(", Timetable != null");
							Unit.Value = new DoubleN(timetable.Unit);
							if (Trace)
							{
								Communication.MsgMfc.SendMessage(this, SystemMessageId.Changed, new[] {"new Timetable: " + timetablefile, TimetableManager.SerializeTimetable(timetable)} );
							}

							// Delta and total minutes need at least two entries; a single entry
							// yields Overflow.
							if (timetable.Schedules.Count > 1)
							{
								Double dA, dB;
								TimetableManager.GetDeltaTotalMinutes(timetable, out dA, out dB);
								hasDeltaMinutes.Value = dA;
								hasTotalMinutes.Value = dB;
							}
							else
							{
								//Multiple entries needed for interpolation
								hasDeltaMinutes.Value = NullReasons.Overflow;
								hasTotalMinutes.Value = NullReasons.Overflow;
							}
						}
					}
				}
				catch (Exception e)
				{
					LogMfc.GetExceptionInfoLimited(sb, e, 200);
					timetable = null;
				}
				finally
				{
					Current.Value = new DoubleN(sb.ToString());
				}

				// With no time connectors there is nothing to fill; the finally block then retries
				// in 60 s.
				if (TimeValues.Length < 1)
					return;
				// Without a timetable or valid slot settings, every time connector reports NoData.
				if ((timetable == null) || !useDeltaMinutes.Value.HasValueGT0 || !UseStartFrom.Value.HasValue)
				{
					for (int i = 0; i < TimeValues.Length; ++i)
						TimeValues[i].Value = NullReasons.NoData;
					return;
				}

				const Int32 iSecondsPerMinute = 60;

				// The slot length in seconds: useDeltaMinutes × 60.
				var slotSeconds = iSecondsPerMinute * (int)useDeltaMinutes.Value.Value;
				utc = DateTime.UtcNow;
				var ltod = utc.TimeOfDay;
				var secondsfrommidnight = (Int32)ltod.TotalSeconds;
				// Example: a 15-minute slot is 900 s. At 10:07:30 UTC, secondsfrommidnight is
				// 36450, nextinterval is 36450 % 900 = 450 and secondsToAdd is 450, so the timer
				// fires at 10:15:00.
				var nextinterval = secondsfrommidnight % slotSeconds;
				secondsToAdd = slotSeconds - nextinterval;
				var dueTime = secondsToAdd * 1000;
				timer.Change(dueTime, System.Threading.Timeout.Infinite);
				bRescheduled = true;

				utc = DateTime.UtcNow;
				var lastMidnightUTC = utc.Date;

				// Start of the current slot plus UseStartFrom slots. Continuing the example, 36450
				// - 450 = 36000 s is 10:00:00; with UseStartFrom = 2 the first slot starts at
				// 10:30:00.
				var baseTimeUTC = lastMidnightUTC.AddSeconds(secondsfrommidnight - nextinterval + slotSeconds * (int)UseStartFrom.Value.Value);
				var myTime = baseTimeUTC;
				Int32 i2 = 0;

				// Walks consecutive entries in ascending order. While a slot start lies in [entry
				// i, entry i+1), the slot gets entry i's value and myTime moves one slot on. If
				// the first slot lies before the first entry, no slot matches and all slots fall
				// through to Overflow below.
				for (int i = 0; i < timetable.Schedules.Count-1; ++i)
				{
					while (i2 < TimeValues.Length && timetable.Schedules[i].Timestamp <= myTime && timetable.Schedules[i + 1].Timestamp > myTime)
					{
						{
							if (timetable.Schedules[i].Value.HasValue)
								TimeValues[i2].Value = timetable.Schedules[i].Value.Value;
							else TimeValues[i2].Value = NullReasons.Overflow;
							if (Trace && (i2 == 0))
							{
								Communication.MsgMfc.SendMessage(this,SystemMessageId.Changed, new[]
											{
												"Setting " + i2.ToString(),
												myTime + ", v" + TimeValues[i2].Value + "  (in " +
												(dueTime/1000) + "secs)"
											});
							}
							myTime = myTime.AddSeconds(slotSeconds);
						}

						++i2;
					}
				}

				if (i2 < TimeValues.Length && timetable.Schedules.Count > 0)
				{
					var i = timetable.Schedules.Count - 1;
					// The last entry covers only one slot length from its own timestamp.
					if (timetable.Schedules[i].Timestamp <= myTime && timetable.Schedules[i].Timestamp.AddSeconds(slotSeconds) > myTime)
					{
						// last Interval
						{
							if (timetable.Schedules[i].Value.HasValue)
								TimeValues[i2].Value = timetable.Schedules[i].Value.Value;
							else
								TimeValues[i2].Value = NullReasons.Overflow;

							if (Trace && (i2 == 0))
							{
								Communication.MsgMfc.SendMessage(this,SystemMessageId.Changed, new[]
												{
													"Setting " + i2.ToString(),
													myTime + ", v" + TimeValues[i2].Value + "  (in " +
													(dueTime/1000) + "secs)"
												});
							}

							++i2;
						}
					}
				}

				// Slots beyond the timetable's end get Overflow.
				while (i2 < TimeValues.Length)
				{
					{
						TimeValues[i2].Value = NullReasons.Overflow;
						++i2;
					}
				}

			}
			catch (Exception exception)
			{
				Communication.MsgMfc.SendCRException(this, exception);
			}
			finally
			{
				// Any path that did not arm the slot-aligned timer (early return or exception)
				// falls back to a 60-second retry.
				if (!bRescheduled)
				{
					if (Trace)
						Communication.MsgMfc.SendMessage(this, SystemMessageId.Changed, new[] {"BaseInterval"});
					timer.Change(60000, System.Threading.Timeout.Infinite);
				}
				PortMonitorExit();
			}
		}

		public override void ConnectorValueChanged(Connect.PortConnector connector)
		{
			try
			{
				base.ConnectorValueChanged(connector);

				// Parameter changes act only while Freigabe is on and the schema is running; they
				// trigger a tick one second later.
				if (FreigabeEuI && FunctionBlock != null && FunctionBlock.Schema.IsRunning)
				if ((connector.IsParameter))
				{
					// Slot length and start offset do not change which file is used, so these two
					// only recompute the values without a reload.
					if (connector!=useDeltaMinutes && connector!=UseStartFrom)
						reloadTimetable = true;
					timer.Change(1000, System.Threading.Timeout.Infinite);
				}
			}
			catch (Exception exception)
			{
				Communication.MsgMfc.SendCVCException(connector, exception);
			}
		}

		/// <summary>
		/// True when the entry of the loaded timetable in force at utc (the last one begun by
		/// then) has a value above 0.
		/// </summary>
		public bool TestAnySwitchOn(DateTime utc)
		{
			// Reads the field once, so a reload on the timer thread cannot swap the timetable in
			// the middle of this loop.
			var loaded = timetable;
			if (loaded == null || loaded.Schedules == null)
				return false;
			// Scans from the last entry backwards, so the first entry found not later than utc is
			// the one in force.
			for (int i = loaded.Schedules.Count - 1; i >= 0; --i)
			{
				if (loaded.Schedules[i].Timestamp <= utc)
					return loaded.Schedules[i].Value > 0;
			}
			return false;
		}

		private void UpdateTimeValues(Connect.PortConnector connector)
		{
			PortMonitorEnter();
			try
			{
				if (!FreigabeEuI)
					return;
				if (Current.Value.HasValue)
				{
					var max = Current.Value.Value;
					for (int i=0;i<TimeValues.Length;++i)
					{
					}
				}
				else
				{
					// Without a Current value, every time connector is set to Overflow.
					for (int i = 0; i < TimeValues.Length; ++i)
					{
						TimeValues[i].Value = NullReasons.Overflow;
					}
				}
			}
			finally
			{
				PortMonitorExit();
			}
		}

		private void UpdateCurrent(Connect.PortConnector connector)
		{
			PortMonitorEnter();
			try
			{
				Int64 l = 0;
				for (int i = 0; i < TimeValues.Length; ++i)
				{
					if (TimeValues[i].Value.HasValue)
					{ }
				}
				 Current.Value = l;
			}
			finally
			{
				PortMonitorExit();
			}
		}

		public override void SetSerializeCompatiblity(SerializeVersion version)
		{
			base.SetSerializeCompatiblity(version);
			// Versions up to V540 use stream format 1, which has no external ID; every later
			// version uses format 2.
			switch (version)
			{
				case SerializeVersion.V312:
				case SerializeVersion.V32x:
				case SerializeVersion.V33x:
				case SerializeVersion.V400:
				case SerializeVersion.V410:
				case SerializeVersion.V420:
				case SerializeVersion.V500:
				case SerializeVersion.V501:
				case SerializeVersion.V502:
				case SerializeVersion.V510:
				case SerializeVersion.V511:
				case SerializeVersion.V520:
				case SerializeVersion.V521:
				case SerializeVersion.V530:
				case SerializeVersion.V531:
				case SerializeVersion.V533:
				case SerializeVersion.V534:
				case SerializeVersion.V540:
					serializeVersion = 1;
					break;
				default:
					serializeVersion = 2;
					break;
			}
		}

		private byte serializeVersion = 2;
		public void Serialize(SerializeMfc serializer, System.IO.Stream stream)
		{
			// The version byte comes first, then the external ID (format 2 only), then the base
			// data; DeSerialize reads them in the same order.
			stream.WriteByte(serializeVersion);
			if (serializeVersion > 1)
				stream.Write(serializer.SerializeString(externalId));
			base.Serialize(serializer, stream);
		}

		public void DeSerialize(SerializeMfc serializer, System.IO.Stream stream)
		{
			// At the end of the stream ReadByte gives -1, which becomes 255 here and ends in the
			// exception below. Format 1 leaves externalId unchanged.
			var version = (byte) stream.ReadByte();
			switch (version)
			{
				case 2:
					externalId = serializer.DeSerializeString(stream);
					base.DeSerialize(serializer, stream);
					break;
				case 1 :
					base.DeSerialize(serializer, stream);
					break;
				default:
					throw new NotSupportedException("TimetablePortMfc Version should never be zero, got "+version);
			}
		}


		/// <summary>
		/// Starts at 0, so the first ConfigType other than 0 is applied as a direction change.
		/// </summary>
		private byte lastConfigType;
		private System.Threading.Timer timer;
	}
}
