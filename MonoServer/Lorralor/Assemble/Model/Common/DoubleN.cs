/*
 * Holds a double that may instead be absent with a NullReasons code, or may carry a string whose
 * length stands in as its number. Constructors, Parse and the implicit conversions fill the three
 * fields. HasValue also treats NaN as absent, and it gates Value, the operators and ToString.
 * ToString and Parse share a text form in which an absent value becomes the prefix followed by the
 * reason byte. Serialize and DeSerialize use a byte form that starts with the reason byte and goes
 * on with a numeric or string payload from the SerializeMfc helpers.
 */
namespace Lorralor.Assemble.Model.Common
{
  using System;
  using System.IO;

  using Compatibility;
  using Serializer;

  /// <summary>
  /// Nullable double.
  /// </summary>
  public struct DoubleN : INullableValue, ISerializeMfc
  {
    /// <summary>Prefix of the string form of a null value.</summary>
    public const Char cNullPrefix = 'N';
    /// <summary>
    /// Numeric payload. For a string value it holds the string's length, and the constructors set
    /// it to 0 for absent values.
    /// </summary>
    private double dd;
    /// <summary>
    /// Non-null only for string values; IsString, ToString, Equals, GetValue and Serialize branch
    /// on it.
    /// </summary>
    private string ds;
    private NullReasons nullReason;

    /// <summary>
    /// Constructor
    /// </summary>
    public DoubleN(double val)
    {
      nullReason = NullReasons.HasValue;
      dd = val;
      ds = null;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public DoubleN(String val)
    {
      if (!string.IsNullOrEmpty(val))
      {
        nullReason = NullReasons.HasValue;
        // A string counts as present and its length becomes the number, so new
        // DoubleN("abc").Value is 3.
        dd = val.Length;
        ds = val;
      }
      else
      {
        // Null and empty strings are both treated as absent with reason Initial.
        nullReason = NullReasons.Initial;
        dd = 0;
        ds = null;
      }
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public DoubleN(double? val)
    {
      if (val != null)
      {
        nullReason = NullReasons.HasValue;
        dd = val.Value;
        ds = null;
      }
      else
      {
        nullReason = NullReasons.Initial;
        dd = 0;
        ds = null;
      }
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public DoubleN(NullReasons nullReason)
    {
      this.nullReason = nullReason;
      dd = 0;
      ds = null;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public DoubleN(DoubleN from)
    {
      this.nullReason = from.nullReason;
      this.dd = from.dd;
      this.ds = from.ds;
    }

    /// <summary>Convert to nullable double</summary>
    public double? ToNullableDouble()
    {
      if (HasValue)
        return dd;
      else
        return null;
    }

    /// <summary>
    /// Indicates whether a value is present.
    /// <para>NullReason为HasValue且实际值不为Double.NaN时返回true，否则返回false。</para>
    /// </summary>
    /// <value>True表示有实际值，否则为False。</value>
    public bool HasValue
    {
      get { return ((nullReason == NullReasons.HasValue) && !double.IsNaN(dd)); }
    }

    /// <summary>
    /// 大于0
    /// </summary>
    public bool HasValueGT0
    {
      get { return ((nullReason == NullReasons.HasValue) && !double.IsNaN(dd) && (dd > 0)); }
    }

    /// <summary>
    /// Indicates whether the value holds a string.
    /// </summary>
    public bool IsString
    {
      get { return ds != null; }
    }

    /// <summary>
    /// NullReason
    /// </summary>
    public NullReasons NullReason
    {
      get { return nullReason; }
      set { nullReason = value; }
    }

    /// <summary>
    /// 实际值。
    /// <para>对read方法来说，如果HasValue等于False，本方法将引发异常。</para>
    /// </summary>
    public double Value
    {
      get
      {
        // Reading an absent or NaN instance throws InvalidOperationException instead of returning
        // the raw field.
        if (HasValue)
          return dd;
        else
          throw new System.InvalidOperationException(cy.yq(-1704815907));
      }
    }

    /// <summary>
    /// Hash code
    /// </summary>
    /// <returns>The hash code.</returns>
    public override int GetHashCode()
    {
      return base.GetHashCode();
    }

    /// <summary>
    /// Display as String.
    /// </summary>
    public override string ToString()
    {
      // A present value prints its number, or its stored string unchanged. An absent value prints
      // the prefix followed by the reason's byte value, which Parse reads back.
      if (HasValue)
      {
        if (ds == null)
          return Value.ToString();
        else
          return ds;
      }
      else
        return cNullPrefix + ((byte)NullReason).ToString();
    }

    /// <summary>
    /// Display as String.
    /// </summary>
    public string ToString(IFormatProvider format)
    {
      // Same as ToString() but formats the number with the given provider; string and absent
      // values ignore the provider.
      if (HasValue)
      {
        if (ds == null)
          return Value.ToString(format);
        else
          return ds;
      }
      else
        return cNullPrefix + ((byte)NullReason).ToString();
    }

    /// <summary>Parses the string form of a value.</summary>
    public static DoubleN Parse(string strVal)
    {
      // Null or empty text yields reason Element. Text that starts with the prefix is read as a
      // reason byte, such as "N" followed by digits, and falls back to Element if those digits do
      // not parse as a byte.
      if (!string.IsNullOrEmpty(strVal))
      {
        if (strVal[0] == cNullPrefix)
        {
          // NNULL
          byte reason = 0;
          if (ConvertExt.TryParseByte(strVal.Substring(1), out reason))
            return new DoubleN((NullReasons)reason);
          else
            return new DoubleN(NullReasons.Element);
        }
        else
        {
          { // decimal
            double val = 0;
            // Text that is neither a null form nor a number is kept as a string value instead of
            // being rejected.
            if (ConvertMfc.TryParseDouble(strVal, out val))
              return new DoubleN((double)val);
            else
              return new DoubleN(strVal);
          }
        }
      }
      else
        return new DoubleN(NullReasons.Element);
    }

    /// <summary>Convert to TimeRange.</summary>
    public static TimeRange ToTimeRange(DoubleN value)
    {
      // An absent value, or any exception while splitting, returns this default TimeRange; an
      // exception part way through leaves the fields already set.
      TimeRange ret = new TimeRange();

      if (value.HasValue)
      {
        try
        {
          //1 100 1143, 0 000 0012
          ret.Weekday = (byte)((int)value.Value / 100000000);//1000 0460, 0000 0003
          Int32 x = (int)value.Value % 100000000;
          ret.FromHH = (byte)(x / 1000000);//0343, 0000
          x = x % 1000000;
          ret.FromMM = (byte)(x / 10000);//0003, 0000
          x = x % 10000;
          ret.ToHH = (byte)(x / 100);//0000, 0012
          ret.ToMM = (byte)(x % 100);//0000, 0000
        }
        catch (Exception)
        {
        }
      }
      return ret;
    }

    #region 运算符
    /// <summary>
    /// Whether target is equal with this object.
    /// </summary>
    public override bool Equals(object obj)
    {
      // A null object equals only an absent instance, whatever its reason.
      if (obj == null)
        return (!this.HasValue);

      if (obj is DoubleN)
        return Equals((DoubleN)obj);
      else if (this.HasValue)
      {
        // A numeric instance equals only a boxed double with the same value; a string instance
        // compares its string with obj.ToString().
        if (ds == null)
          return (obj is double) && (double)obj == this.Value;
        else
          return this.ds.Equals(obj.ToString());
      }
      else
        return false;
    }

    /// <summary>Whether other is equal with this object.</summary>
    public bool Equals(DoubleN other)
    {
      // Two numeric instances are equal when both are present with equal values, or both are
      // absent with the same NullReason. Two string instances compare by content, and a string
      // never equals a number.
      if ((other.ds == null) && (ds == null))
      {
        if (other.HasValue && this.HasValue)
          return other.Value == this.Value;
        else
          return (other.HasValue == this.HasValue) && (other.NullReason == this.NullReason);
      }
      else if ((other.ds != null) && (ds != null))
      {
        return other.ds.Equals(this.ds);
      }
      else
        return false;
    }

    /// <summary>
    /// Multiple operator.
    /// </summary>
    public static DoubleN operator *(DoubleN v1, DoubleN v2)
    {
      // Multiplication and division need both operands present; otherwise the result is absent
      // with reason InvalidArgument. String values take part through their length.
      if (v1.HasValue && v2.HasValue)
        return new DoubleN(v1.Value * v2.Value);
      else
        return new DoubleN(NullReasons.InvalidArgument);
    }

    /// <summary>
    /// Division operator.
    /// </summary>
    public static DoubleN operator /(DoubleN v1, DoubleN v2)
    {
      if (v1.HasValue && v2.HasValue)
        return new DoubleN(v1.Value / v2.Value);
      else
        return new DoubleN(NullReasons.InvalidArgument);
    }

    /// <summary>
    /// Addition operator.
    /// </summary>
    public static DoubleN operator +(DoubleN v1, DoubleN v2)
    {
      // Addition treats an absent operand as missing rather than as an error: 5 + absent gives 5.
      // When both operands are absent, the result copies v1, including its NullReason.
      if (v1.HasValue)
      {
        if (v2.HasValue)
          return new DoubleN(v1.Value + v2.Value);
        return new DoubleN(v1.Value);
      }
      if (v2.HasValue)
        return new DoubleN(v2.Value);
      return new DoubleN(v1);
    }

    /// <summary>
    /// Subtraction operator.
    /// </summary>
    public static DoubleN operator -(DoubleN v1, DoubleN v2)
    {
      if (v1.HasValue)
      {
        if (v2.HasValue)
          return new DoubleN(v1.Value - v2.Value);
        return new DoubleN(v1.Value);
      }
      // With only v2 present the result is its negation, so absent - 4 gives -4.
      if (v2.HasValue)
        return new DoubleN(-v2.Value);
      return new DoubleN(v1);
    }

    /// <summary>
    /// Equality operator.
    /// </summary>
    public static bool operator ==(DoubleN v1, DoubleN v2)
    {
      return v1.Equals(v2);
    }

    /// <summary>
    /// Inequality operator.
    /// </summary>
    public static bool operator !=(DoubleN v1, DoubleN v2)
    {
      return !v1.Equals(v2);
    }

    /// <summary>
    /// Greater than operator, returns false if either operand is null.
    /// </summary>
    public static bool operator >(DoubleN v1, DoubleN v2)
    {
      // Both operands must be present to be compared; any absent operand makes both > and < return
      // false.
      if (v1.HasValue && v2.HasValue)
        return v1.Value > v2.Value;
      return false;
    }

    /// <summary>
    /// Less than operator, returns false if either operand is null.
    /// </summary>
    public static bool operator <(DoubleN v1, DoubleN v2)
    {
      if (v1.HasValue && v2.HasValue)
        return v1.Value < v2.Value;
      return false;
    }

    /// <summary>
    /// GetValue
    /// </summary>
    public object GetValue()
    {
      // Returns the boxed double, the string for a string value, or null when absent.
      if (this.HasValue)
      {
        if (ds == null)
          return this.dd;
        else
          return ds;
      }
      else
        return null;
    }

    /// <summary>
    /// GetValueOrDefault
    /// </summary>
    public double GetValueOrDefault(double defValue)
    {
      if (HasValue)
        return dd;
      else
        return defValue;
    }

    /// <summary>Converts NullReasons value to <see cref="DoubleN" />.</summary>
    public static implicit operator DoubleN(NullReasons val)
    {
      return new DoubleN(val);
    }

    /// <summary>Converts <see cref="System.Double" /> to <see cref="DoubleN" />.</summary>
    public static implicit operator DoubleN(System.Double val)
    {
      return new DoubleN(val);
    }

    /// <summary>Converts DummyClass value to <see cref="DoubleN" />.</summary>
    public static implicit operator DoubleN(DummyClass val)
    {
      // DummyClass has only a private constructor, so outside code can pass nothing but null here;
      // any call marks the result ValueIsEmpty.
      return new DoubleN(NullReasons.ValueIsEmpty);
    }

    /// <summary>
    /// Convert to Double.
    /// </summary>
    public static explicit operator double(DoubleN val)
    {
      // Returns the raw field without checking HasValue, so absent values built by the
      // constructors give 0 and string values give their length.
      return val.dd;
    }
    #endregion

    #region ISerializeMfc 成员
    /// <summary>
    /// 序列化当前数据并写入流。
    /// </summary>
    public void Serialize(SerializeMfc serializer, Stream stream)
    {
      // Writes the same bytes that Serialize(serializer) returns.
      byte[] btVal = this.Serialize(serializer);
      stream.Write(btVal, 0, btVal.Length);
    }

    /// <summary>
    /// 序列化当前数据。
    /// </summary>
    /// <returns>序列化后的数据。如果为Null，则返回仅含NullReason的数组。</returns>
    public byte[] Serialize(SerializeMfc serializer)
    {
      byte[] data;
      ulong num;
      byte nNullReason = (byte)nullReason;
      // 0xFF is the reason byte of a present value here; every other reason is written as that
      // single byte.
      if (nNullReason == 0xFF) // 有值
      {
        if (ds == null)
        {
          /*
           * Serialize数据长度规范:
           * 1+0	无值
           * 1+1	dd == 0.0  
           * 1+9  dd == 100.0
           * 1+2	<256
           * 1+3  <=65535
           * 1+4	<=16777215
           * 1+5	<=4294967295
           * 1+6	4字节以上
                  */
          data = new byte[10];
          // Numeric values always use a 10-byte array: byte 0 is the reason, byte 1 the flag byte
          // from ConvertDouble2ULong, and bytes 2 to 9 the integer in big-endian order, with
          // unused leading bytes left 0.
          data[0] = nNullReason;
          // 0.0 and 100.0 skip the conversion: 0.0 leaves bytes 1 to 9 zero, and 100.0 sets only
          // byte 9 to 100.
          if (dd == 0.0)
            return data;
          else if (dd == 100.0)
          {
            data[9] = 100;
            return data;
          }

          //从第二位开始用以存储即时数据(可参见：DoublePro.cs)
          byte ntmp = MathMfc.ConvertDouble2ULong(dd, out num);//最高位为正负号

          // Each threshold below stops once the remaining high bytes would be zero. For num =
          // 0x1234, byte 9 gets 0x34, byte 8 gets 0x12, and the method returns at the 0x10000
          // check.
          data[1] = ntmp;
          data[9] = (byte)num;
          if (num < 0x100UL)
            return data;
          data[8] = (byte)(num >> 8);

          if (num < 0x10000)
            return data;
          data[7] = (byte)(num >> 16);

          if (num < 0x01000000)
            return data;
          data[6] = (byte)(num >> 24);

          if (num < 0x100000000)
            return data;
          // For num of 2^32 or more, i runs from 7 down to 4 and writes the bytes shifted by 56,
          // 48, 40 and 32 bits into data[2] to data[5].
          int j = 2;
          for (int i = 7; i > 3; i--)
          {
            data[j] = (byte)(num >> (i * 8));
            j++;
          }
          return data;
        }
        else
        {
          // A string value gets the String reason as its first byte instead of the present-value
          // byte, followed by the serializer's string bytes; DeSerialize turns that reason back
          // into HasValue.
          byte[] btString = serializer.SerializeString(ds);
          byte[] retData = new byte[btString.Length + 1];

          retData[0] = (byte)NullReasons.String;

          Array.Copy(btString, 0, retData, 1, btString.Length);

          return retData;
        }
      }
      else
        return new byte[] { nNullReason };
    }

    /// <summary>
    /// 反串行化当前数据
    /// </summary>
    /// <param name="stream">用以反串行化的数据串。</param>
    public void DeSerialize(SerializeMfc serializer, Stream stream)
    {
      // The first byte selects the payload: a present value reads a double, String reads a string
      // and resets the reason to HasValue, and any other reason reads nothing more.
      this.nullReason = (NullReasons)(byte)stream.ReadByte();

      if (this.nullReason == NullReasons.HasValue)
        this.dd = serializer.DeSerializeDouble(stream);

      if (this.nullReason == NullReasons.String)
      {
        ds = serializer.DeSerializeString(stream);
        this.NullReason = NullReasons.HasValue;
        if (string.IsNullOrEmpty(ds))
          ds = String.Empty;
        // As in the string constructor, the number becomes the string's length; a null string is
        // stored as empty, which gives 0.
        dd = ds.Length;
      }
    }

    /// <summary>
    /// 反串行化当前数据
    /// </summary>
    /// <param name="data">用以反串行化的数据。</param>
    public void DeSerialize(SerializeMfc serializer, byte[] data)
    {
      // Wraps the array in a MemoryStream and uses the stream overload; any bytes after the
      // payload are ignored.
      using (MemoryStream ms = new MemoryStream(data))
      {
        DeSerialize(serializer, ms);
      }
    }
    #endregion
  }
}
