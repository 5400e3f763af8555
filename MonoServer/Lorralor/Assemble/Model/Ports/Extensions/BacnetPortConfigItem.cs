/*
 * Stores one BACnet object mapping of a port (object ID and type, name, priority, decimal places
 * and a Min/Max range) and writes it in one of two binary layouts. SetSerializeCompatiblity
 * chooses class ID 1 or 2 from a SerializeVersion. Serialize writes that ID first and uses it to
 * pick a 16-bit or 32-bit object ID, and DeSerialize reads whichever of the two it finds. IsInput,
 * IsOutput and IsBoolean derive the direction and kind of the object from ObjectType alone.
 */
using System;
using System.Linq;


namespace Lorralor.Assemble.Model.Ports.Extensions
{
    using System.IO;

    using Lorralor.Assemble.Model.Communication.Bacnet;
    using Lorralor.Assemble.Model.Connect;
    using Lorralor.Assemble.Model.Serializer;

    public class BacnetPortConfigItem : ISerializeMfc
    {
        /// <summary>
        /// Set to true by the constructor and not written by Serialize, so a deserialized item
        /// keeps whatever value it already had.
        /// </summary>
        private bool _IsEditable;
        private uint _ObjectID;
        private BacnetObjectType _ObjectType;
        private string _Name;
        private double _Min;
        private double _Max;
        private byte _DecimalPlaces;
        private BacnetPriority _Priority;

        /// <summary>
        /// Layout used by Serialize; it is 2 unless SetSerializeCompatiblity picks 1. DeSerialize
        /// leaves it unchanged, so an item read in layout 1 is written back in the current layout.
        /// </summary>
        private byte _ClassIDStandard = 2;

        public BacnetPortConfigItem()
        {
            this.IsEditable = true;
        }

        public bool IsEditable
        {
            get
            {
                return this._IsEditable;
            }
            set
            {
                this._IsEditable = value;
            }
        }

        public UInt32 ObjectID
        {
            get
            {
                return this._ObjectID;
            }
            set
            {
                this._ObjectID = value;
            }
        }

        public BacnetObjectType ObjectType
        {
            get
            {
                return this._ObjectType;
            }
            set
            {
                this._ObjectType = value;
            }
        }

        public string Name
        {
            get
            {
                return this._Name;
            }
            set
            {
                this._Name = value;
            }
        }

        public double Min
        {
            get
            {
                return this._Min;
            }
            set
            {
                this._Min = value;
            }
        }

        public double Max
        {
            get
            {
                return this._Max;
            }
            set
            {
                this._Max = value;
            }
        }

        public byte DecimalPlaces
        {
            get
            {
                return this._DecimalPlaces;
            }
            set
            {
                this._DecimalPlaces = value;
            }
        }

        public BacnetPriority Priority
        {
            get
            {
                return this._Priority;
            }
            set
            {
                this._Priority = value;
            }
        }

        public bool IsOutput
        {
            get
            {
                // Value object types count as both output and input: Analog_Value is true here and
                // in IsInput, while Analog_Output is only an output, and any type not listed, such
                // as an input type, gives false.
                switch (this.ObjectType)
                {
                    case BacnetObjectType.Analog_Output:
                    case BacnetObjectType.Analog_Value:
                    case BacnetObjectType.Binary_Output:
                    case BacnetObjectType.Binary_Value:
                    case BacnetObjectType.Multi_State_Output:
                    case BacnetObjectType.Multi_State_Value:
                    case BacnetObjectType.Integer_Value:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public bool IsInput
        {
            get
            {
                // Input types and the same value types as IsOutput give true; for example,
                // Binary_Input is an input but not an output.
                switch (this.ObjectType)
                {
                    case BacnetObjectType.Analog_Input:
                    case BacnetObjectType.Analog_Value:
                    case BacnetObjectType.Binary_Input:
                    case BacnetObjectType.Binary_Value:
                    case BacnetObjectType.Multi_State_Input:
                    case BacnetObjectType.Multi_State_Value:
                    case BacnetObjectType.Integer_Value:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public bool IsBoolean
        {
            get
            {
                // Only the three binary types count; multi-state and integer values are not
                // boolean.
                switch (this.ObjectType)
                {
                    case BacnetObjectType.Binary_Input:
                    case BacnetObjectType.Binary_Output:
                    case BacnetObjectType.Binary_Value:
                        return true;
                    default:
                        return false;
                }
            }
        }

        public void SetSerializeCompatiblity(SerializeVersion version)
        {
            // V312, V32x and V33x map to the older class 1 layout; V400 and any other value use
            // layout 2.
            switch (version)
            {
                case SerializeVersion.V312:
                    this._ClassIDStandard = 1;
                    break;
                case SerializeVersion.V32x:
                case SerializeVersion.V33x:
                    this._ClassIDStandard = 1;
                    break;
                case SerializeVersion.V400:
                    this._ClassIDStandard = 2;
                    break;
                default:
                    this._ClassIDStandard = 2;
                    break;
            }
        }

        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // The class ID comes first so DeSerialize can choose the layout before reading
            // anything else.
            stream.WriteByte(this._ClassIDStandard);

            if (this._ClassIDStandard < 2)
            {
                // Layout 1 stores the object ID in 16 bits, so only its low 16 bits survive: 70000
                // is written as 4464 (70000 - 65536).
                stream.Write(serializer.SerializeUshort((ushort)this.ObjectID));
            }
            else
            {
                stream.Write(serializer.SerializeUint(this.ObjectID));
            }

            // The remaining fields follow in a fixed order: type as uint, priority and decimal
            // places as bytes, the name, then Min and Max as doubles. DeSerialize reads them back
            // in the same order.
            stream.Write(serializer.SerializeUint((uint)ObjectType));

            stream.Write(serializer.SerializeByte((byte)this.Priority));
            stream.Write(serializer.SerializeByte(this.DecimalPlaces));

            stream.Write(serializer.SerializeString(this.Name));

            stream.Write(serializer.SerializeDouble(this.Min));
            stream.Write(serializer.SerializeDouble(this.Max));
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // Classes 1 and 2 differ only in the width of the object ID; any other byte, including
            // 255 from ReadByte's -1 at the end of the stream, throws.
            byte classID = (byte)stream.ReadByte();

            switch (classID)
            {
                case 1:
                case 2:
                    {
                        if (classID < 2)
                        {
                            this.ObjectID = serializer.DeSerializeUshort(stream);
                        }
                        else
                        {
                            this.ObjectID = serializer.DeSerializeUint(stream);
                        }

                        this.ObjectType = (BacnetObjectType)serializer.DeSerializeUint(stream);
                        // Priority and decimal places are read as single raw bytes from the
                        // stream.
                        this.Priority = (BacnetPriority)((byte)stream.ReadByte());
                        this.DecimalPlaces = (byte)stream.ReadByte();

                        this.Name = serializer.DeSerializeString(stream);

                        this.Min = serializer.DeSerializeDouble(stream);
                        this.Max = serializer.DeSerializeDouble(stream);

                        break;
                    }
                default:
                    throw new NotSupportedException("ClassID= " + classID);
            }
        }
    }
}
