/*
 * Describes a connector's value: its type, a DoubleN value, numeric limits, decimal places, and
 * flags that control whether limits and type may be changed. Constructors apply the default limits
 * for the type first. They take caller-supplied limits only where CanChangeCurrentTypeLimits
 * allows. Setting ValueType to a new type later resets the limits for the types that have fixed
 * limits. Serialize writes version 2, with the mode flag last, and DeSerialize also accepts
 * version 1, which has no mode flag.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Connect
{
	public class PortConnectorValues : ICloneable, ISerializeMfc
	{
		public bool IsModeActive;

		private PortConnectorValueTypes valueType;

		public DoubleN Value;

		public double Min;

		public double Max;

		public byte DecimalPlaces;

		/// <summary>
		/// Field initializers run before the constructor bodies, so this is already true when the
		/// limit constructors check it.
		/// </summary>
		public bool CanChangeLimits = true;

		public bool CanChangeValueType = true;

		private byte version = 2;

		public PortConnectorValueTypes ValueType
		{
			get
			{
				return this.valueType;
			}
			set
			{
				if (value == this.valueType)
				{
					return;
				}
				// Limits are reset before the type changes. Number and LinkOnly have no case in
				// SetFixedLimits, so they keep the old limits. For example, switching from String
				// to Number leaves Min 0 and Max 200.
				this.SetFixedLimits(value);
				this.valueType = value;
			}
		}

		public PortConnectorValues() : this(PortConnectorValueTypes.Number)
		{
		}

		public PortConnectorValues(PortConnectorValueTypes valueType)
		{
			this.SetInitialLimits(valueType);
			// Assigns the field directly, skipping the setter's comparison with the default enum
			// value.
			this.valueType = valueType;
		}

		public PortConnectorValues(PortConnectorValueTypes valueType, double min, double max) : this(valueType)
		{
			// ValueType has already been set by the chained constructor. For Boolean, LinkOnly,
			// String and TimeRange the arguments are ignored, so new PortConnectorValues(String,
			// 0, 500) keeps Max 200.
			if (!this.CanChangeCurrentTypeLimits())
			{
				return;
			}
			this.Min = min;
			this.Max = max;
		}

		public PortConnectorValues(PortConnectorValueTypes valueType, byte decimalPlaces) : this(valueType)
		{
			if (!this.CanChangeCurrentTypeLimits())
			{
				return;
			}
			this.DecimalPlaces = decimalPlaces;
		}

		public PortConnectorValues(PortConnectorValueTypes valueType, byte decimalPlaces, double min, double max) : this(valueType)
		{
			if (!this.CanChangeCurrentTypeLimits())
			{
				return;
			}
			this.DecimalPlaces = decimalPlaces;
			this.Min = min;
			this.Max = max;
		}

		public PortConnectorValues(PortConnectorValues old)
		{
			this.DecimalPlaces = old.DecimalPlaces;
			this.Min = old.Min;
			this.Max = old.Max;
			this.IsModeActive = old.IsModeActive;
			this.CanChangeLimits = old.CanChangeLimits;
			this.CanChangeValueType = old.CanChangeValueType;
			this.Value = old.Value;
			this.valueType = old.ValueType;
		}

		public static bool CanConvert(PortConnectorValueTypes vtSource, PortConnectorValueTypes vtSink)
		{
			// Identical types always convert. Otherwise conversion is allowed unless either side
			// is TimeRange, so Number to Boolean is true and TimeRange to Number is false.
			return vtSource == vtSink || (vtSource != PortConnectorValueTypes.TimeRange && vtSink != PortConnectorValueTypes.TimeRange);
		}

		public void SetInitialLimits(PortConnectorValueTypes valueType)
		{
			if (valueType == PortConnectorValueTypes.Number)
			{
				this.DecimalPlaces = 3;
				// The Number range matches the Int32 range, with 3 decimal places.
				this.Min = -2147483648.0;
				this.Max = 2147483647.0;
				return;
			}
			this.SetFixedLimits(valueType);
		}

		public void SetFixedLimits(PortConnectorValueTypes valueType)
		{
			switch (valueType)
			{
			case PortConnectorValueTypes.Boolean:
				this.DecimalPlaces = 0;
				this.Min = 0.0;
				this.Max = 100.0;
				return;
			case PortConnectorValueTypes.TimeRange:
				this.DecimalPlaces = 0;
				this.Min = 100000000.0;
				this.Max = 823592359.0;
				return;
			case PortConnectorValueTypes.String:
				this.DecimalPlaces = 0;
				this.Min = 0.0;
				this.Max = 200.0;
				return;
			// Any type without a case, such as Number or LinkOnly, keeps its current limits.
			default:
				return;
			}
		}

		public bool CanChangeCurrentTypeLimits()
		{
			// LinkOnly has no fixed limits in SetFixedLimits but is still locked here.
			return this.ValueType != PortConnectorValueTypes.Boolean && this.ValueType != PortConnectorValueTypes.LinkOnly && this.ValueType != PortConnectorValueTypes.String && this.ValueType != PortConnectorValueTypes.TimeRange && this.CanChangeLimits;
		}

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			// The write order must match the read order in DeSerializeValues.
			stream.WriteByte(this.version);
			serializer.Serialize(stream, this.ValueType);
			this.Value.Serialize(serializer, stream);
			stream.Write(serializer.SerializeDouble(this.Min));
			stream.Write(serializer.SerializeDouble(this.Max));
			stream.WriteByte(this.DecimalPlaces);
			stream.WriteByte(serializer.SerializeBoolToByte(this.CanChangeLimits));
			stream.WriteByte(serializer.SerializeBoolToByte(this.CanChangeValueType));
			stream.WriteByte(serializer.SerializeBoolToByte(this.IsModeActive));
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			byte b = (byte)stream.ReadByte();
			// Version 1 has no mode byte, so IsModeActive keeps its current value.
			if (b != 1)
			{
				if (b != 2)
				{
					throw new NotSupportedException("PortConnectorValues - Version: " + b.ToString());
				}
				this.DeSerializeValues(serializer, stream);
				this.IsModeActive = serializer.DeSerializeBool(stream);
				return;
			}
			else
			{
				this.DeSerializeValues(serializer, stream);
			}
		}

		private void DeSerializeValues(SerializeMfc serializer, Stream stream)
		{
			byte b = (byte)stream.ReadByte();
			// A stored type byte of 2 is read as Number. Any other byte is cast straight to the
			// enum. The limits reset by the setter are then overwritten by the stored Min and Max.
			if (b == 2)
			{
				this.ValueType = PortConnectorValueTypes.Number;
			}
			else
			{
				this.ValueType = (PortConnectorValueTypes)b;
			}
			this.Value.DeSerialize(serializer, stream);
			this.Min = serializer.DeSerializeDouble(stream);
			this.Max = serializer.DeSerializeDouble(stream);
			this.DecimalPlaces = (byte)stream.ReadByte();
			this.CanChangeLimits = serializer.DeSerializeBool(stream);
			this.CanChangeValueType = serializer.DeSerializeBool(stream);
		}

		public bool ForceDirectMove(PortConnectorValues pcvNew)
		{
			// True when the type matches and the new range covers the current one. For a current
			// range of [0,100], a new range of [-10,200] gives true and [10,100] gives false.
			return pcvNew.ValueType == this.valueType && pcvNew.Min <= this.Min && pcvNew.Max >= this.Max;
		}

		public object Clone()
		{
			return new PortConnectorValues(this);
		}
	}
}
