using System;
using System.Buffers.Binary;
using System.IO;
using System.Reflection;
using System.Text;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Model.Serializer
{
	/// <summary>
	/// Binary primitives of the schema, config and data packs. Numbers are big-endian; a double is
	/// a flag byte (sign and decimal places) and 8 bytes of its scaled integer; a string or byte
	/// array is its count and its bytes (UTF-8); a count is 4 bytes. A read past the end of the
	/// stream throws EndOfStreamException.
	/// </summary>
	public class SerializeMfc
	{
		public bool SERVERMODE;

		public SerializeMfc(bool serverMode)
		{
			SERVERMODE = serverMode;
		}

		/// <summary>
		/// Stream.Read may return fewer bytes than requested, so it loops. A return of 0 means end
		/// of stream.
		/// </summary>
		private static byte[] Read(Stream stream, int count)
		{
			byte[] data = new byte[count];
			int offset = 0;
			while (offset < count)
			{
				int read = stream.Read(data, offset, count - offset);
				if (read <= 0)
				{
					throw new EndOfStreamException("SerializeMfc: " + count.ToString() + " bytes expected, " + offset.ToString() + " read");
				}
				offset += read;
			}
			return data;
		}

		public byte SerializeBoolToByte(bool value)
		{
			return value ? (byte)1 : (byte)0;
		}

		public byte[] SerializeBool(bool value)
		{
			return new byte[] { SerializeBoolToByte(value) };
		}

		public bool DeSerializeBool(Stream stream)
		{
			// Any nonzero byte reads as true.
			return Read(stream, 1)[0] != 0;
		}

		public byte[] SerializeByte(byte value)
		{
			return new byte[] { value };
		}

		public byte[] SerializeUshort(ushort value)
		{
			byte[] data = new byte[2];
			BinaryPrimitives.WriteUInt16BigEndian(data, value);
			return data;
		}

		public ushort DeSerializeUshort(Stream stream)
		{
			return BinaryPrimitives.ReadUInt16BigEndian(Read(stream, 2));
		}

		public byte[] SerializeUint(uint value)
		{
			byte[] data = new byte[4];
			BinaryPrimitives.WriteUInt32BigEndian(data, value);
			return data;
		}

		public uint DeSerializeUint(Stream stream)
		{
			return BinaryPrimitives.ReadUInt32BigEndian(Read(stream, 4));
		}

		/// <summary>
		/// Written as two's-complement bits, so -1 becomes FF FF FF FF.
		/// </summary>
		public byte[] SerializeInt(int value)
		{
			return SerializeUint((uint)value);
		}

		public int DeSerializeInt(Stream stream)
		{
			return (int)DeSerializeUint(stream);
		}

		public byte[] SerializeUlong(ulong value)
		{
			byte[] data = new byte[8];
			BinaryPrimitives.WriteUInt64BigEndian(data, value);
			return data;
		}

		public ulong DeSerializeUlong(Stream stream)
		{
			return BinaryPrimitives.ReadUInt64BigEndian(Read(stream, 8));
		}

		public byte[] SerializeLong(long value)
		{
			return SerializeUlong((ulong)value);
		}

		public long DeSerializeLong(Stream stream)
		{
			return (long)DeSerializeUlong(stream);
		}

		public byte[] SerializeCount(uint count)
		{
			return SerializeUint(count);
		}

		public void SerializeCount(Stream stream, uint count)
		{
			stream.Write(SerializeCount(count));
		}

		public uint DeSerializeCount(Stream stream)
		{
			return DeSerializeUint(stream);
		}

		public byte[] SerializeDouble(double value)
		{
			byte[] data = new byte[9];
			data[0] = MathMfc.ConvertDouble2ULong(value, out ulong num);
			BinaryPrimitives.WriteUInt64BigEndian(data.AsSpan(1), num);
			return data;
		}

		public double DeSerializeDouble(Stream stream)
		{
			byte[] data = Read(stream, 9);
			return MathMfc.ConvertULong2Double(data[0], BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(1)));
		}

		/// <summary>
		/// Only Ticks is written. The Kind is lost and reads back as Unspecified.
		/// </summary>
		public byte[] SerializeDateTime(DateTime value)
		{
			return SerializeLong(value.Ticks);
		}

		public DateTime DeSerializeDateTime(Stream stream)
		{
			return new DateTime(DeSerializeLong(stream));
		}

		public byte[] SerializeByteArray(byte[] value)
		{
			// A null array is written as an empty one and reads back as empty, not null.
			value = value ?? new byte[0];
			byte[] data = new byte[4 + value.Length];
			BinaryPrimitives.WriteUInt32BigEndian(data, (uint)value.Length);
			value.CopyTo(data, 4);
			return data;
		}

		public byte[] DeSerializeByteArray(Stream stream)
		{
			uint count = DeSerializeCount(stream);
			// Only seekable streams are checked before allocating. Other streams rely on Read
			// throwing at the end.
			if (stream.CanSeek && count > stream.Length - stream.Position)
			{
				throw new EndOfStreamException("SerializeMfc: " + count.ToString() + " bytes expected, " + (stream.Length - stream.Position).ToString() + " left");
			}
			return Read(stream, (int)count);
		}

		public byte[] SerializeString(string value)
		{
			// A null string is written as empty and reads back as an empty string.
			return SerializeByteArray(Encoding.UTF8.GetBytes(value ?? string.Empty));
		}

		public string DeSerializeString(Stream stream)
		{
			return Encoding.UTF8.GetString(DeSerializeByteArray(stream));
		}

		/// <summary>
		/// Writes a value: ISerializeMfc objects write themselves, lists write their count and
		/// items, enums their number, primitives as above, other objects their public fields.
		/// </summary>
		public void Serialize(Stream stream, object value)
		{
			// ISerializeMfc is checked first, so a type that also implements ISerializableList
			// writes itself.
			if (value is ISerializeMfc serializable)
			{
				serializable.Serialize(this, stream);
				return;
			}
			if (value is ISerializableList list)
			{
				SerializeCount(stream, (uint)list.Array.Length);
				foreach (object item in list.Array)
				{
					Serialize(stream, item);
				}
				return;
			}
			// value must not be null. GetType on null throws NullReferenceException, and this
			// includes a null string or array field.
			Type type = value.GetType();
			// An enum is written as its underlying integer, which matches the enum branch of
			// DeSerialize(Stream, Type).
			if (type.IsEnum)
			{
				type = Enum.GetUnderlyingType(type);
				value = Convert.ChangeType(value, type);
			}
			// A byte is written bare, without a count.
			if (type == typeof(byte)) stream.WriteByte((byte)value);
			else if (type == typeof(bool)) stream.Write(SerializeBool((bool)value));
			else if (type == typeof(ushort)) stream.Write(SerializeUshort((ushort)value));
			else if (type == typeof(short)) stream.Write(SerializeUshort((ushort)(short)value));
			else if (type == typeof(uint)) stream.Write(SerializeUint((uint)value));
			else if (type == typeof(int)) stream.Write(SerializeInt((int)value));
			else if (type == typeof(ulong)) stream.Write(SerializeUlong((ulong)value));
			else if (type == typeof(long)) stream.Write(SerializeLong((long)value));
			else if (type == typeof(double)) stream.Write(SerializeDouble((double)value));
			else if (type == typeof(float)) stream.Write(SerializeDouble((float)value));
			else if (type == typeof(DateTime)) stream.Write(SerializeDateTime((DateTime)value));
			else if (type == typeof(string)) stream.Write(SerializeString((string)value));
			else if (type == typeof(byte[])) stream.Write(SerializeByteArray((byte[])value));
			else
			{
				// Only public instance fields are written. The reading side uses the same
				// GetFields call, so the field order matches.
				foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
				{
					Serialize(stream, field.GetValue(value));
				}
			}
		}

		public byte[] Serialize(object value)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				Serialize(stream, value);
				return stream.ToArray();
			}
		}

		/// <summary>
		/// Reads into an existing object, in the order Serialize wrote it.
		/// </summary>
		public void DeSerialize(Stream stream, object target)
		{
			if (target is ISerializeMfc serializable)
			{
				serializable.DeSerialize(this, stream);
				return;
			}
			if (target is ISerializableList list)
			{
				// Create runs before any item is read, so Array must already hold Count objects.
				list.Create((int)DeSerializeCount(stream));
				foreach (object item in list.Array)
				{
					DeSerialize(stream, item);
				}
				return;
			}
			foreach (FieldInfo field in target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				object current = field.GetValue(target);
				// A non-null reference field is read into its existing object. Strings, byte
				// arrays, value types and null fields get a new value.
				if (current != null && !field.FieldType.IsValueType && field.FieldType != typeof(string) && field.FieldType != typeof(byte[]))
				{
					DeSerialize(stream, current);
				}
				else
				{
					field.SetValue(target, DeSerialize(stream, field.FieldType));
				}
			}
		}

		public void DeSerialize(byte[] data, object target)
		{
			using (MemoryStream stream = new MemoryStream(data))
			{
				DeSerialize(stream, target);
			}
		}

		/// <summary>
		/// Reads a value of the given type.
		/// </summary>
		public object DeSerialize(Stream stream, Type type)
		{
			if (type.IsEnum)
			{
				return Enum.ToObject(type, DeSerialize(stream, Enum.GetUnderlyingType(type)));
			}
			// A lone byte has no count, mirroring Serialize.
			if (type == typeof(byte)) return Read(stream, 1)[0];
			if (type == typeof(bool)) return DeSerializeBool(stream);
			if (type == typeof(ushort)) return DeSerializeUshort(stream);
			// A short travels as ushort bits, so -1 round-trips through FFFF.
			if (type == typeof(short)) return (short)DeSerializeUshort(stream);
			if (type == typeof(uint)) return DeSerializeUint(stream);
			if (type == typeof(int)) return DeSerializeInt(stream);
			if (type == typeof(ulong)) return DeSerializeUlong(stream);
			if (type == typeof(long)) return DeSerializeLong(stream);
			if (type == typeof(double)) return DeSerializeDouble(stream);
			// A float was widened to a double on write and is narrowed back here.
			if (type == typeof(float)) return (float)DeSerializeDouble(stream);
			if (type == typeof(DateTime)) return DeSerializeDateTime(stream);
			if (type == typeof(string)) return DeSerializeString(stream);
			if (type == typeof(byte[])) return DeSerializeByteArray(stream);
			// Needs a parameterless constructor. Activator throws MissingMethodException
			// otherwise.
			object target = Activator.CreateInstance(type);
			DeSerialize(stream, target);
			return target;
		}

		public object DeSerialize(byte[] data, Type type)
		{
			using (MemoryStream stream = new MemoryStream(data))
			{
				return DeSerialize(stream, type);
			}
		}
	}
}
