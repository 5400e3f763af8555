using System;
using System.IO;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication.Linux
{
    /// <summary>
    /// Seen from the device: an Input pin is read, an Output pin is written.
    /// </summary>
    public enum PinDirection : byte
    {
        Input = 0,
        Output = 1,
        InputOutput = 2,
        IOSync = 3,
    }

    /// <summary>
    /// What a pin carries: a number, a GPIO or boolean level, or text.
    /// </summary>
    public enum MultiPinConfig : byte
    {
        Number = 0,
        GPIO = 1,
        Boolean = 2,
        String = 3,
    }

    /// <summary>
    /// One pin of a file port: the name of its file, its direction, its kind and its number range.
    /// </summary>
    public class FilePinHandle : ISerializeMfc
    {
        private const byte CURRENTVERSION = 1;

        public string Name;
        public PinDirection Direction;
        public MultiPinConfig MultiConfig;
        public byte DecimalPlaces;
        public double Min;
        public double Max = 100d;

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(CURRENTVERSION);
            stream.Write(serializer.SerializeString(Name));
            stream.WriteByte((byte)Direction);
            stream.WriteByte((byte)MultiConfig);
            stream.WriteByte(DecimalPlaces);
            stream.Write(serializer.SerializeDouble(Min));
            stream.Write(serializer.SerializeDouble(Max));
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte version = (byte)stream.ReadByte();
            if (version != CURRENTVERSION)
            {
                throw new NotSupportedException("FilePinHandle can't DeSerialize VersionNumber=" + version);
            }
            Name = serializer.DeSerializeString(stream);
            Direction = (PinDirection)stream.ReadByte();
            MultiConfig = (MultiPinConfig)stream.ReadByte();
            DecimalPlaces = (byte)stream.ReadByte();
            Min = serializer.DeSerializeDouble(stream);
            Max = serializer.DeSerializeDouble(stream);
        }
    }
}
