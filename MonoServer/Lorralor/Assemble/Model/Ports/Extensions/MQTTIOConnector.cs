/*
 * Bridges one MQTT item's text value and one or more port connectors, converting in both
 * directions according to the item's data type. Setting the type selects a matching pair of
 * per-connector read and write delegates. GetValue reads every connector through the read delegate
 * and joins the results; SetValue splits incoming text and writes each connector through the write
 * delegate. Connectors that get no value from the text are given a null reason rather than keeping
 * an earlier value. Timetable items instead read and write a text file whose name is built from
 * the port's topics and the item name.
 */
namespace Lorralor.Assemble.Model.Ports.Extensions
{
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using System;
	using System.Globalization;
	using System.IO;
	using System.Text;
	using Velvodor.MQTTBase;
	using Lorralor.Assemble.Model.Common;
	using Lorralor.Assemble.Model.Compatibility;
	using Lorralor.Assemble.Model.Communication;
	using Lorralor.Assemble.Model.Connect;
	using Lorralor.Assemble.Model.Serializer;

	public class MQTTIOConnector : IMQTTIOItem, IMQTTIOItemSpec
	{
		/// <summary>
		/// Both delegates take an index into connectors_; the write delegate returns false when the
		/// text cannot be parsed for the item type.
		/// </summary>
		delegate string GetValueDelegate(int id);
		delegate bool SetValueDelegate(int id, string value);

		/// <summary>
		/// The port and its read-before-write flag come from the first connector, so the array must
		/// hold at least one element, otherwise the index throws.
		/// </summary>
		public MQTTIOConnector(IMQTTIOItemSpec itemSpec, PortConnector[] connectors)
		{
			itemName_Set(itemSpec.ItemName);
			itemType_Set(itemSpec.ItemType);

			connectors_ = connectors;

			port_ = connectors_[0].Port;

			// Ports that are not BasicPortBaseMfc leave readBeforeWrite_ false; the flag is passed
			// to every connector write except the ones in CommunicationError.
			if (port_ is BasicPortBaseMfc)
				readBeforeWrite_ = ((BasicPortBaseMfc)port_).ReadBeforeWrite;
		}

		public MQTTIOConnector(IMQTTIOItemSpec itemSpec, PortConnector connector)
		{
			itemName_Set(itemSpec.ItemName);
			itemType_Set(itemSpec.ItemType);

			connectors_ = new PortConnector[] { connector };

			port_ = connector.Port;

			if (port_ is BasicPortBaseMfc)
				readBeforeWrite_ = ((BasicPortBaseMfc)port_).ReadBeforeWrite;
		}

		private PortConnector[] connectors_;

		/// <summary>
		/// Holds the last text produced by GetValue or received by SetValue, and each call
		/// overwrites it, so it only carries text between the public methods and the transfer
		/// helpers.
		/// </summary>
		private string value_;
		private GetValueDelegate getValueDelegate;
		private SetValueDelegate setValueDelegate;

		private PortBaseMfc port_;

		private bool readBeforeWrite_;

		/// <summary>
		/// The cast to ushort wraps silently if there are more than 65535 connectors.
		/// </summary>
		public ushort ItemCount => (ushort)connectors_.Length;

		private string itemName_ = string.Empty;

		public string ItemName => itemName_;

		private void itemName_Set(string value)
		{
			itemName_ = value == null ? string.Empty : value;
		}

		public string GetValue()
		{
			transferToValue();
			return value_;
		}

		public void SetValue(string value)
		{
			value_ = value;
			transferFromValue();
		}

		private MQTTIODataTypes itemType_;

		public MQTTIODataTypes ItemType => itemType_;

		/// <summary>
		/// Rebinds both delegates as well as storing the type, so it must run before any GetValue
		/// or SetValue call.
		/// </summary>
		private void itemType_Set(MQTTIODataTypes value)
		{
			itemType_ = value;

			switch (itemType_)
			{
				// Both timetable variants share one delegate pair. Any type not listed, including
				// a string type, falls to the string pair in default, which stores incoming text
				// unparsed.
				case MQTTIODataTypes.Type_Reltimetable:
				case MQTTIODataTypes.Type_ReltimetableW3:
					getValueDelegate = new GetValueDelegate(getValueFromTimetable);
					setValueDelegate = new SetValueDelegate(setValueFromTimetable);
					break;

				case MQTTIODataTypes.Type_Byte:
					getValueDelegate = new GetValueDelegate(getValueFromByte);
					setValueDelegate = new SetValueDelegate(setValueFromByte);
					break;

				case MQTTIODataTypes.Type_Boolean:
					getValueDelegate = new GetValueDelegate(getValueFromBoolean);
					setValueDelegate = new SetValueDelegate(setValueFromBoolean);
					break;

				case MQTTIODataTypes.Type_Decimal:
					getValueDelegate = new GetValueDelegate(getValueFromDecimal);
					setValueDelegate = new SetValueDelegate(setValueFromDecimal);
					break;

				case MQTTIODataTypes.Type_Double:
					getValueDelegate = new GetValueDelegate(getValueFromDouble);
					setValueDelegate = new SetValueDelegate(setValueFromDouble);
					break;

				case MQTTIODataTypes.Type_Float:
					getValueDelegate = new GetValueDelegate(getValueFromFloat);
					setValueDelegate = new SetValueDelegate(setValueFromFloat);
					break;

				case MQTTIODataTypes.Type_Int:
					getValueDelegate = new GetValueDelegate(getValueFromInt);
					setValueDelegate = new SetValueDelegate(setValueFromInt);
					break;

				case MQTTIODataTypes.Type_Long:
					getValueDelegate = new GetValueDelegate(getValueFromLong);
					setValueDelegate = new SetValueDelegate(setValueFromLong);
					break;

				case MQTTIODataTypes.Type_SByte:
					getValueDelegate = new GetValueDelegate(getValueFromSByte);
					setValueDelegate = new SetValueDelegate(setValueFromSByte);
					break;

				case MQTTIODataTypes.Type_Short:
					getValueDelegate = new GetValueDelegate(getValueFromShort);
					setValueDelegate = new SetValueDelegate(setValueFromShort);
					break;

				case MQTTIODataTypes.Type_UInt:
					getValueDelegate = new GetValueDelegate(getValueFromUInt);
					setValueDelegate = new SetValueDelegate(setValueFromUInt);
					break;

				case MQTTIODataTypes.Type_ULong:
					getValueDelegate = new GetValueDelegate(getValueFromULong);
					setValueDelegate = new SetValueDelegate(setValueFromULong);
					break;

				case MQTTIODataTypes.Type_UShort:
					getValueDelegate = new GetValueDelegate(getValueFromUShort);
					setValueDelegate = new SetValueDelegate(setValueFromUShort);
					break;

				default:
					getValueDelegate = new GetValueDelegate(getValueFromString);
					setValueDelegate = new SetValueDelegate(setValueFromString);
					break;
			}
		}

		/// <summary>
		/// Returns the stored timetable file content for the connector. When no file exists yet, it
		/// returns an empty timetable built from the port's publish path text.
		/// </summary>
		private string getValueFromTimetable(int id)
		{
			PortConnector con = connectors_[id];
			var port = (MQTTIOPortMfc)con.Port;

			string timetableFileName = getTimetableFileName(port, con.IsInput);

			if (File.Exists(timetableFileName))
				return File.ReadAllText(timetableFileName);
			else
				return TimetableManager.GetEmptyTimetable(port.PublishPath.Value.ToString(), string.Empty);
		}

		private bool setValueFromTimetable(int id, string value)
		{
			var con = connectors_[id];
			// The builder collects a status line that begins with a UTC stamp such as "5
			// 14:03:09+00 " (day of month, then time). Whatever it ends up holding, including a
			// format hint or exception message, is written to the connector in finally, so the
			// connector shows the outcome of every attempt.
			var sb = new StringBuilder(DateTime.UtcNow.ToString("d HH:mm:ss+00 "));
			try
			{
				// Only text that lacks both the leading "[[" and the trailing "]]" is rejected
				// here, before any file work.
				if (!value.StartsWith("[[") && !value.EndsWith("]]"))
				{
					sb.Append("Expected format: [[start-time, end-time, com-value]]");
					return false;
				}

				var port = (MQTTIOPortMfc)con.Port;
				string timetableFileName = getTimetableFileName(port, con.IsInput);

				// Parsing, saving and further status text are left to TimetableManager, and its
				// return value becomes this method's result.
				return TimetableManager.ParseAndSaveTimetable(
						value,
						sb,
						timetableFileName,
						this,
						port.Trace);
			}
			catch (Exception exc)
			{
				sb.Append(exc.Message);
				return false;
			}
			finally
			{
				con.Value = new DoubleN(sb.ToString());
			}
		}

		/// <summary>
		/// Input connectors take the publish path as topic and output connectors the subscribe
		/// path, each falling back to the port name when the path has no value. The prefix is
		/// TimetablePrefix when set, otherwise MainTopic.
		/// </summary>
		private string getTimetableFileName(MQTTIOPortMfc port, bool isInput)
		{
			string prefix = port.TimetablePrefix.Value.HasValue ? port.TimetablePrefix.Value.ToString() : port.MainTopic.Value.ToString();

			Connect.PortConnector path = isInput ? port.PublishPath : port.SubscribePath;
			string topic;
			if (path.Value.HasValue)
				topic = path.Value.ToString();
			else
				topic = port.Name;

			return TimetableManager.GetTimetableFilename(prefix, topic, ItemName);
		}

		/// <summary>
		/// A single connector yields the bare converted value. Several are joined as a bracketed
		/// list: three int connectors holding 1, nothing and 7 give "[1,,7]", since a connector
		/// without a value converts to empty text.
		/// </summary>
		private void transferToValue()
		{
			if (connectors_.Length == 1)
			{
				value_ = getValueDelegate(0);
				return;
			}

			var sb = new StringBuilder("[");

			if (connectors_.Length > 0)
			{
				sb.Append(getValueDelegate(0));
				for (int i = 1; i < connectors_.Length; i++)
				{
					sb.Append(',');
					sb.Append(getValueDelegate(i));
				}
			}
			sb.Append(']');

			value_ = sb.ToString();
		}

		/// <summary>
		/// Any value not greater than zero, and no value at all, reads as "0". The write side uses
		/// bool.TryParse, which accepts only the words true and false, so writing "1" back fails to
		/// parse.
		/// </summary>
		private string getValueFromBoolean(int id)
		{
			var l = connectors_[id];
			if (!l.Value.HasValueGT0)
				return "0";
			else
				return "1";
		}

		private string getValueFromDouble(int id)
		{
			DoubleN v = connectors_[id].Value;
			if (!v.HasValue)
				return string.Empty;
			else
				return v.Value.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// String-valued connectors are wrapped in quotes, so abc gives "\"abc\"". Numbers use
		/// invariant culture, so 2.5 gives "2.5" in every locale.
		/// </summary>
		private string getValueFromString(int id)
		{
			DoubleN v = connectors_[id].Value;
			if (!v.HasValue)
				return string.Empty;
			else if (v.IsString)
				return "\"" + v.ToString() + "\"";
			else
				return v.Value.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Clamps to the byte range before casting, and the cast drops the fraction toward zero:
		/// 300 gives "255", -4 gives "0", 3.7 gives "3". The integer getters below follow the same
		/// clamp-then-truncate pattern with their own limits.
		/// </summary>
		private string getValueFromByte(int id)
		{
			DoubleN v = connectors_[id].Value;
			if (!v.HasValue)
				return string.Empty;

			if (v.Value > byte.MaxValue)
				return byte.MaxValue.ToString();

			if (v.Value < byte.MinValue)
				return byte.MinValue.ToString();

			return ((byte)v.Value).ToString();
		}

		/// <summary>
		/// There is no clamping here, so a double outside decimal's range makes the cast throw
		/// OverflowException out of GetValue.
		/// </summary>
		private string getValueFromDecimal(int id)
		{
			DoubleN v = connectors_[id].Value;
			if (!v.HasValue)
				return string.Empty;

			return ((decimal)v.Value).ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Values beyond float's limits are shown as float.MaxValue or float.MinValue, because the
		/// plain cast would give infinity.
		/// </summary>
		private string getValueFromFloat(int id)
		{
			DoubleN v = connectors_[id].Value;
			if (!v.HasValue)
				return string.Empty;

			if (v.Value > float.MaxValue)
				return float.MaxValue.ToString(CultureInfo.InvariantCulture);

			if (v.Value < float.MinValue)
				return float.MinValue.ToString(CultureInfo.InvariantCulture);

			return ((float)v.Value).ToString(CultureInfo.InvariantCulture);
		}

		private string getValueFromInt(int id)
		{
			DoubleN v = connectors_[id].Value;
			if (!v.HasValue)
				return string.Empty;

			if (v.Value > int.MaxValue)
				return int.MaxValue.ToString();

			if (v.Value < int.MinValue)
				return int.MinValue.ToString();

			return ((int)v.Value).ToString();
		}

		private string getValueFromUInt(int id)
		{
			DoubleN v = connectors_[id].Value;
			if (!v.HasValue)
				return string.Empty;

			if (v.Value > uint.MaxValue)
				return uint.MaxValue.ToString(CultureInfo.InvariantCulture);

			if (v.Value < uint.MinValue)
				return uint.MinValue.ToString(CultureInfo.InvariantCulture);

			return ((uint)v.Value).ToString(CultureInfo.InvariantCulture);
		}

		private string getValueFromLong(int id)
		{
			DoubleN v = connectors_[id].Value;
			if (!v.HasValue)
				return string.Empty;

			if (v.Value > long.MaxValue)
				return long.MaxValue.ToString();

			if (v.Value < long.MinValue)
				return long.MinValue.ToString();

			return ((long)v.Value).ToString();
		}

		private string getValueFromULong(int id)
		{
			DoubleN v = connectors_[id].Value;
			if (!v.HasValue)
				return string.Empty;

			if (v.Value > ulong.MaxValue)
				return ulong.MaxValue.ToString(CultureInfo.InvariantCulture);

			if (v.Value < ulong.MinValue)
				return ulong.MinValue.ToString(CultureInfo.InvariantCulture);

			return ((ulong)v.Value).ToString(CultureInfo.InvariantCulture);
		}

		private string getValueFromSByte(int id)
		{
			DoubleN v = connectors_[id].Value;
			if (!v.HasValue)
				return string.Empty;

			if (v.Value > sbyte.MaxValue)
				return sbyte.MaxValue.ToString();

			if (v.Value < sbyte.MinValue)
				return sbyte.MinValue.ToString();

			return ((sbyte)v.Value).ToString();
		}

		private string getValueFromShort(int id)
		{
			DoubleN v = connectors_[id].Value;
			if (!v.HasValue)
				return string.Empty;

			if (v.Value > short.MaxValue)
				return short.MaxValue.ToString();

			if (v.Value < short.MinValue)
				return short.MinValue.ToString();

			return ((short)v.Value).ToString();
		}

		private string getValueFromUShort(int id)
		{
			DoubleN v = connectors_[id].Value;
			if (!v.HasValue)
				return string.Empty;

			if (v.Value > ushort.MaxValue)
				return ushort.MaxValue.ToString();

			if (v.Value < ushort.MinValue)
				return ushort.MinValue.ToString();

			return ((ushort)v.Value).ToString();
		}

		private void transferFromValue()
		{
			// Null or empty text clears every connector to NoMQTTValue.
			if (string.IsNullOrEmpty(value_))
			{
				transferFromValue(0);
				return;
			}
			else
			{
				// Text starting with "[" is read as a JSON array. Malformed text throws from
				// JsonConvert before any connector is written.
				if (value_.StartsWith("["))
				{
					var items = JsonConvert.DeserializeObject<System.Collections.Generic.List<JToken>>(value_);
					int i = 0;
					foreach (JToken item in items)
					{
						// Compact JSON text keeps the quotes on string elements, so typed parsers
						// get the quoted text, e.g. "\"5\"" fails an int parse; a timetable
						// element keeps its "[[...]]" form.
						string itemS = item.ToString(Formatting.None);
						// A failed element gets WriteValueFailed through ParseError, and the
						// elements after it are still processed.
						if (!setValueDelegate(i, itemS))
							ParseError(i, itemS, null);
						i++;
						// Elements beyond the number of connectors are ignored.
						if (i >= connectors_.Length)
							break;
					}
					// With three connectors and "[4,5]", connectors 0 and 1 are written and
					// connector 2 is marked NoMQTTValue.
					transferFromValue(i);
				}
				else
				{
					// A plain value goes to connector 0 only. On success the rest get NoMQTTValue;
					// on failure the rest keep their current values.
					bool result = setValueDelegate(0, value_);
					if (result)
						transferFromValue(1);
					else
						ParseError(0, value_, null);
				}
			}
		}

		/// <summary>
		/// Never fails: the raw text is stored as a string DoubleN, including the quotes if it came
		/// from an array element.
		/// </summary>
		private bool setValueFromString(int id, string value)
		{
			connectors_[id].SetValueFromPin(new DoubleN(value), readBeforeWrite_, false);

			return true;
		}

		private bool setValueFromDouble(int id, string value)
		{
			if (!Lorralor.Assemble.Model.Compatibility.ConvertMfc.TryParseAnyDouble(value, out double v))
				return false;

			setValue(id, v);
			return true;
		}

		private bool setValueFromBoolean(int id, string value)
		{
			if (!bool.TryParse(value, out bool b))
				return false;

			setValue(id, b ? 100 : 0);

			return true;
		}

		private bool setValueFromByte(int id, string value)
		{
			if (!byte.TryParse(value, out byte v))
				return false;

			setValue(id, v);

			return true;
		}

		private bool setValueFromDecimal(int id, string value)
		{
			// Decimal and float parse with NumberStyles.Any and invariant culture, so "1,000.5" is
			// accepted as 1000.5. The integer parsers below use default styles and the current
			// culture, so they reject "1,000" and "5.0".
			if (!decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal v))
				return false;

			setValue(id, (double)v);

			return true;
		}

		private bool setValueFromFloat(int id, string value)
		{
			if (!float.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out float v))
				return false;

			setValue(id, v);

			return true;
		}

		private bool setValueFromInt(int id, string value)
		{
			if (!int.TryParse(value, out int v))
				return false;

			setValue(id, v);

			return true;
		}

		private bool setValueFromUInt(int id, string value)
		{
			if (!uint.TryParse(value, out uint v))
				return false;

			setValue(id, v);

			return true;
		}

		private bool setValueFromLong(int id, string value)
		{
			if (!long.TryParse(value, out long v))
				return false;

			setValue(id, v);

			return true;
		}

		private bool setValueFromULong(int id, string value)
		{
			if (!ulong.TryParse(value, out ulong v))
				return false;

			setValue(id, v);

			return true;
		}

		private bool setValueFromSByte(int id, string value)
		{
			if (!sbyte.TryParse(value, out sbyte v))
				return false;

			setValue(id, v);

			return true;
		}

		private bool setValueFromShort(int id, string value)
		{
			if (!short.TryParse(value, out short v))
				return false;

			setValue(id, v);

			return true;
		}

		private bool setValueFromUShort(int id, string value)
		{
			if (!ushort.TryParse(value, out ushort v))
				return false;

			setValue(id, v);

			return true;
		}

		/// <summary>
		/// With Min 0 and Max 100, a value of 150 stores ValueOutOfRange and sends a message
		/// carrying "150" and the item name, leaving no number on the connector.
		/// </summary>
		private void setValue(int id, double v)
		{
			PortConnector connector = connectors_[id];
			if (v > connector.Max || v < connector.Min)
			{
				connector.SetValueFromPin(NullReasons.ValueOutOfRange, readBeforeWrite_, false);
				MsgMfc.SendMessage(connector, SystemMessageId.ValueOutOfRange, new string[] { v.ToString(), ItemName }, false);
				return;
			}

			connectors_[id].SetValueFromPin(v, readBeforeWrite_, false);
		}

		/// <summary>
		/// Marks the connector WriteValueFailed and reports PortGetValueFailed, with the generic
		/// text "parse value failed." when no exception is given.
		/// </summary>
		public void ParseError(int id, string value, Exception exc)
		{
			PortConnector pc = connectors_[id];
			pc.SetValueFromPin(NullReasons.WriteValueFailed, readBeforeWrite_, false);
			if (exc == null)
				MsgMfc.SendMessage(pc, SystemMessageId.PortGetValueFailed, new string[] { value, ItemName, "parse value failed." }, false);
			else
				MsgMfc.SendMessage(pc, SystemMessageId.PortGetValueFailed, new string[] { value, ItemName, exc.Message }, false);
		}

		/// <summary>
		/// Marks connectors from the given index to the end with NoMQTTValue; an index equal to the
		/// count changes nothing.
		/// </summary>
		private void transferFromValue(int from)
		{
			for (int i = from; i < connectors_.Length; i++)
				connectors_[i].SetValueFromPin(NullReasons.NoMQTTValue, readBeforeWrite_, false);
		}

		/// <summary>
		/// Passes false for read-before-write whatever the port's setting.
		/// </summary>
		public void CommunicationError()
		{
			for (int i = 0; i < connectors_.Length; i++)
				connectors_[i].SetValueFromPin(NullReasons.CommunicationError, false, false);
		}
	}
}
