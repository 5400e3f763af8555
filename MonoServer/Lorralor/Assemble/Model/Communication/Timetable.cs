/*
 * Holds a device timetable (timestamp, device, version, unit and a list of schedules) with JSON
 * property names for Newtonsoft.Json, and also writes and reads a compact binary form through
 * SerializeMfc. Serialize writes a format byte, the header fields, the schedule count, then each
 * schedule's timestamp, a flag saying whether it has a value, and the value only when the flag is
 * set. DeSerialize reads the same sequence in the same order and rejects any other format byte.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication
{
    public class Timetable : ISerializeMfc
    {
        #region Properties

        private DateTime timestamp;
        [JsonProperty("timestamp")]
        public DateTime Timestamp
        {
            get
            {
                return timestamp;
            }

            set
            {
                timestamp = value;
            }
        }

        private string device;
        [JsonProperty("device")]
        public string Device
        {
            get
            {
                return device;
            }

            set
            {
                device = value;
            }
        }

        private string version;
        [JsonProperty("version")]
        public string Version
        {
            get
            {
                return version;
            }

            set
            {
                version = value;
            }
        }

        private string unit;
        [JsonProperty("unit")]
        public string Unit
        {
            get
            {
                return unit;
            }

            set
            {
                unit = value;
            }
        }

        private List<Schedule> schedules;
        [JsonProperty("schedule")]
        public List<Schedule> Schedules
        {
            get
            {
                return schedules;
            }

            set
            {
                schedules = value;
            }
        }

        #endregion

        /// <summary>
        /// Binary format byte that Serialize writes and DeSerialize requires; it is separate from
        /// the Version string property.
        /// </summary>
        private Byte _Version = 1;
        /// <summary>
        /// Schedules must not be null, since its Count is read directly. A null Value is stored as
        /// a false flag with no double following it.
        /// </summary>
        public void Serialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            stream.WriteByte(_Version);
            stream.Write(serializer.SerializeDateTime(Timestamp));
            stream.Write(serializer.SerializeString(Device));
            stream.Write(serializer.SerializeString(Version));
            stream.Write(serializer.SerializeString(Unit));
            stream.Write(serializer.SerializeCount((UInt32)(Schedules.Count)));
            foreach (var sched in Schedules)
            {
                stream.Write(serializer.SerializeDateTime(sched.Timestamp));
                stream.Write(serializer.SerializeBool(sched.Value != null));
                if (sched.Value != null)
                {
                    stream.Write(serializer.SerializeDouble((Double)sched.Value));
                }
            }
        }
        /// <summary>
        /// Convenience wrapper that reads a whole byte array through a MemoryStream.
        /// </summary>
        public static Timetable DeSerialize(SerializeMfc serializer, Byte[] value)
        {
            var obj = new Timetable();
            using (var stream = new System.IO.MemoryStream(value)) { obj.DeSerialize(serializer, stream); }
            return obj;
        }
        public void DeSerialize(SerializeMfc serializer, System.IO.Stream stream)
        {
            // ReadByte returns -1 at end of stream, which casts to 255, so empty input is rejected
            // by the version check.
            var verson = (Byte)(stream.ReadByte());
            if (verson == _Version)
            {
                Timestamp = serializer.DeSerializeDateTime(stream);
                Device = serializer.DeSerializeString(stream);
                Version = serializer.DeSerializeString(stream);
                Unit = serializer.DeSerializeString(stream);
                Int32 count = (Int32)serializer.DeSerializeCount(stream);
                Schedules = new List<Schedule>(count);
                for (int index = 0; index < count; index++)
                {
                    Schedule schedule = new Schedule();
                    schedule.Timestamp = serializer.DeSerializeDateTime(stream);
                    // Without the flag no double is read, and Value stays as the new Schedule set
                    // it.
                    if (serializer.DeSerializeBool(stream))
                    {
                        schedule.Value = serializer.DeSerializeDouble(stream);
                    }
                    Schedules.Add(schedule);
                }
            }
            else
            {
                // Any other format byte stops reading before the fields are touched.
                throw new NotSupportedException("Timetable Version" + verson.ToString());
            }
        }
    }
}
