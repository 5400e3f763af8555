using System;
using System.IO;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// IEC 61131 types of Codesys network variables.
    /// </summary>
    public enum CodesysDataTypes : byte
    {
        Bool = 0,
        Byte = 1,
        Word = 2,
        Dword = 3,
        Sint = 4,
        Usint = 5,
        Int = 6,
        Uint = 7,
        Dint = 8,
        Udint = 9,
        Real = 10,
        Lreal = 11,
        String = 12,
    }

    /// <summary>
    /// The network variables of a Codesys port, in telegram order; item i is connector 32 + i.
    /// </summary>
    public class CodesysPortConfig : ISerializableList
    {
        public CodesysPortConfigItem[] Items = new CodesysPortConfigItem[0];

        public void Create(int iCount)
        {
            Items = new CodesysPortConfigItem[iCount];
            for (int i = 0; i < Items.Length; i++)
            {
                Items[i] = new CodesysPortConfigItem();
            }
        }

        public Array Array
        {
            get { return Items; }
        }
    }

    /// <summary>
    /// One network variable: an input of the port is sent to Codesys, an output is received from
    /// it. PinValue holds the raw value (value times Divisor; Bool as 100/0).
    /// </summary>
    public class CodesysPortConfigItem : ISerializeMfc
    {
        private const byte CURRENTVERSION = 1;

        public string Name = string.Empty;
        public CodesysDataTypes DataType;
        public bool IsOutput;
        /// <summary>Characters of a STRING variable.</summary>
        public int FieldLength = 80;
        public double Divisor = 1;
        public double Min;
        public double Max = 100;
        public double PinValue;

        public bool IsInput
        {
            get { return !IsOutput; }
        }

        public bool IsBoolean
        {
            get { return DataType == CodesysDataTypes.Bool; }
        }

        /// <summary>Bytes of the variable in the telegram; a STRING has its terminating 0.</summary>
        public int Size
        {
            get
            {
                switch (DataType)
                {
                    case CodesysDataTypes.Bool:
                    case CodesysDataTypes.Byte:
                    case CodesysDataTypes.Sint:
                    case CodesysDataTypes.Usint:
                        return 1;
                    case CodesysDataTypes.Word:
                    case CodesysDataTypes.Int:
                    case CodesysDataTypes.Uint:
                        return 2;
                    case CodesysDataTypes.Lreal:
                        return 8;
                    case CodesysDataTypes.String:
                        return FieldLength + 1;
                    default:
                        return 4;
                }
            }
        }

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(CURRENTVERSION);
            stream.Write(serializer.SerializeString(Name));
            stream.WriteByte((byte)DataType);
            stream.WriteByte(IsOutput ? (byte)1 : (byte)0);
            stream.Write(serializer.SerializeUshort((ushort)FieldLength));
            stream.Write(serializer.SerializeDouble(Divisor));
            stream.Write(serializer.SerializeDouble(Min));
            stream.Write(serializer.SerializeDouble(Max));
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte version = (byte)stream.ReadByte();
            if (version != CURRENTVERSION)
            {
                throw new NotSupportedException("ClassID= " + version);
            }
            Name = serializer.DeSerializeString(stream);
            DataType = (CodesysDataTypes)stream.ReadByte();
            IsOutput = stream.ReadByte() == 1;
            FieldLength = serializer.DeSerializeUshort(stream);
            Divisor = serializer.DeSerializeDouble(stream);
            Min = serializer.DeSerializeDouble(stream);
            Max = serializer.DeSerializeDouble(stream);
        }
    }
}
