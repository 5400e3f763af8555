/*
 * Holds the settings of one MQTT I/O item (data type, divisor, decimal places, value range, names,
 * count and direction flags) and writes or reads them as a versioned binary record. The item type
 * drives several values: IsInput, IsOutput and ItemCount are fixed for Type_Rest and
 * Type_Subscription whatever the stored fields hold, and IsBoolean is set by the ItemType setter.
 * Changing ItemType does not touch the range; InitMinMaxDecimal resets Min, Max and DecimalPlaces
 * from the current type when called. Serialize and DeSerialize must keep the same field order
 * after a leading version byte.
 */
using System;
using System.ComponentModel;
using Lorralor.Assemble.Model.Serializer;
using Velvodor.MQTTBase;
using System.IO;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// Eine MQTT-Channel-Config-Item
    /// </summary>
    public class MQTTIOPortConfigItem : IMQTTIOItemSpec, ISerializeMfc, INotifyPropertyChanged
    {
        #region Private Memberns

        bool isEditable;
        bool isInput;
        bool isOutput;
        uint divisor;
        byte decimalPlaces;
        double min;
        double max;
        MQTTIODataTypes itemType;
        string name;
        string itemName = String.Empty;
        ushort itemCount;
        /// <summary>
        /// Written only by the ItemType setter and not serialized; DeSerialize restores it by
        /// assigning ItemType.
        /// </summary>
        bool isBoolean;
        bool setValueOk;

        #endregion

        #region Serialization Version

        /// <summary>
        /// Written first by Serialize; DeSerialize accepts only 0x01 and throws for anything else,
        /// so a layout change needs a new value and a matching read branch.
        /// </summary>
        private byte fileVersion = 0x01;

        #endregion


        #region Constructor

        /// <summary>
        /// Name stays null and ItemName empty; Min, Max, DecimalPlaces and the direction flags keep
        /// their zero or false defaults until set.
        /// </summary>
        public MQTTIOPortConfigItem()
        {
            IsEditable = true;
            Divisor = 1;
            SetValueOk = true;
            ItemCount = 1;

        }

        #endregion

        #region Public Properties

        public bool IsEditable {
            get { return isEditable; }
            set { isEditable = value; }
        }

        public bool IsInput {
            get {

                // A Rest item always reads as not input and a Subscription item always as input;
                // the stored flag applies only to other types.
                if (ItemType == MQTTIODataTypes.Type_Rest)
                    return false;
                else if (ItemType == MQTTIODataTypes.Type_Subscription)
                    return true;

                return isInput;

            }
            set {
                isInput = value;
            }
        }

        public bool IsOutput {
            get {
                // Mirror of IsInput: Subscription is never output, Rest always is, other types use
                // the stored flag.
                if (ItemType == MQTTIODataTypes.Type_Subscription)
                    return false;
                else if (ItemType == MQTTIODataTypes.Type_Rest)
                    return true;
                return isOutput;
            }
            set { isOutput = value; }
        }

        public uint Divisor {
            get { return divisor; }
            set { divisor = value; }
        }

        public byte DecimalPlaces {
            get { return decimalPlaces; }
            set { decimalPlaces = value; }
        }

        public double Min {
            get { return min; }
            set { min = value; }
        }

        public double Max {
            get { return max; }
            set { max = value; }
        }

        public MQTTIODataTypes ItemType {
            get { return itemType; }
            set
            {
                // Assigning the current type again does nothing, so no notification is raised and
                // isBoolean is not recomputed.
                if (itemType != value)
                {
                    itemType = value;
                    isBoolean = value == MQTTIODataTypes.Type_Boolean ? true : false ;
                    OnPropertyChanged(nameof(ItemType));
                }
            }
        }

        public void InitMinMaxDecimal()
        {
            // Reset first so only Float, Double, Subscription and TagList end with 2 decimals; a
            // type not listed keeps its old Min and Max but gets 0 decimals.
            DecimalPlaces = 0;

            switch (itemType)
            {
                case MQTTIODataTypes.Type_Boolean:

                    // Boolean items get a 0 to 100 range.
                    Min = 0;
                    Max = 100;
                    break;

                case MQTTIODataTypes.Type_Float:

                    DecimalPlaces = 2;
                    Min = float.MinValue;
                    Max = float.MaxValue;
                    break;

                case MQTTIODataTypes.Type_Double:
                case MQTTIODataTypes.Type_Subscription:
                case MQTTIODataTypes.Type_TagList:

                    Min = double.MinValue;
                    Max = double.MaxValue;
                    DecimalPlaces = 2;
                    break;

                case MQTTIODataTypes.Type_Byte:

                    Min = byte.MinValue;
                    Max = byte.MaxValue;
                    break;

                case MQTTIODataTypes.Type_Int:

                    Min = int.MinValue;
                    Max = int.MaxValue;
                    break;

                case MQTTIODataTypes.Type_Long:

                    Min = long.MinValue;
                    Max = long.MaxValue;
                    break;

                case MQTTIODataTypes.Type_SByte:

                    Min = sbyte.MinValue;
                    Max = sbyte.MaxValue;
                    break;

                case MQTTIODataTypes.Type_Short:

                    Min = short.MinValue;
                    Max = short.MaxValue;
                    break;

                case MQTTIODataTypes.Type_UInt:

                    Min = uint.MinValue;
                    Max = uint.MaxValue;
                    break;

                case MQTTIODataTypes.Type_ULong:

                    Min = ulong.MinValue;
                    Max = ulong.MaxValue;
                    break;

                case MQTTIODataTypes.Type_UShort:

                    Min = ushort.MinValue;
                    Max = ushort.MaxValue;
                    break;

                case MQTTIODataTypes.Type_String:
                case MQTTIODataTypes.Type_Rest:

                    Min = 0;
                    // Evaluates to 250, so String and Rest items get a 0 to 250 range.
                    Max = byte.MaxValue - 5;

                    break;
            }

            // The Min, Max and DecimalPlaces setters raise nothing themselves, so the changes are
            // announced here once all three are assigned.
            OnPropertyChanged(nameof(Min));
            OnPropertyChanged(nameof(Max));
            OnPropertyChanged(nameof(DecimalPlaces));
        }

        public string Name {
            get { return name; }
            set { name = value; }
        }

        public string ItemName {
            get { return itemName; }
            set
            {
                // Keeps ItemName non-null, so Serialize always gets a string for it.
                if (value == null) itemName = String.Empty;
                else itemName = value;
            }
        }

        public UInt16 ItemCount {
            get
            {
                //fester Wert für Sub/Rest, sonst wird hier eine falsche Position geliefert
                if (ItemType == MQTTIODataTypes.Type_Rest || ItemType == MQTTIODataTypes.Type_Subscription)
                    return 1;

                return itemCount;
            }
            set
            {
                // For Rest or Subscription the value is dropped and the stored count is kept;
                // ItemType must be set before ItemCount or the count can be lost.
                if (ItemType != MQTTIODataTypes.Type_Rest && ItemType != MQTTIODataTypes.Type_Subscription)
                    itemCount = value;
            }
        }

        #endregion

        #region Helper Properties für FW

        #region boolean

        /// <summary>
        /// Read-only; true only while ItemType is Type_Boolean.
        /// </summary>
        public bool IsBoolean {
            get {
                return isBoolean;
            }
        }

        #endregion

        /// <summary>
        /// Not part of the serialized record; starts true from the constructor.
        /// </summary>
        public bool SetValueOk
        {
            get { return setValueOk; }
            set { setValueOk = value; }
        }

        #endregion

        #region public Methoden

        /// <summary>
        /// IsInput, IsOutput and ItemCount are written through their getters, so a Rest or
        /// Subscription item stores the derived flags and a count of 1, not the backing fields.
        /// </summary>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            //Serialization Version
            stream.WriteByte(fileVersion);

            stream.Write(serializer.SerializeByte((byte)ItemType));
            stream.Write(serializer.SerializeUint(Divisor));
            stream.Write(serializer.SerializeByte(DecimalPlaces));
            stream.Write(serializer.SerializeString(Name));
            stream.Write(serializer.SerializeString(ItemName));
            stream.Write(serializer.SerializeUshort(ItemCount));
            stream.Write(serializer.SerializeDouble(Min));
            stream.Write(serializer.SerializeDouble(Max));

            stream.Write(serializer.SerializeBool(IsInput));
            stream.Write(serializer.SerializeBool(IsOutput));
        }

        /// <summary>
        /// Reads fields in exactly the order Serialize writes them. On an empty stream ReadByte
        /// returns -1, which the cast turns into 255, so the call throws NotSupportedException
        /// reporting version 255.
        /// </summary>
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            var version = (byte)stream.ReadByte();

            if (version == 0x01)
            {
                // ItemType is assigned before ItemCount so the count setter sees the right type
                // and isBoolean is recomputed.
                ItemType        = (MQTTIODataTypes)stream.ReadByte();
                Divisor         = serializer.DeSerializeUint(stream);
                DecimalPlaces   = (byte)stream.ReadByte();
                Name            = serializer.DeSerializeString(stream);
                ItemName        = serializer.DeSerializeString(stream);
                ItemCount       = serializer.DeSerializeUshort(stream);
                Min             = serializer.DeSerializeDouble(stream);
                Max             = serializer.DeSerializeDouble(stream);

                // The setters store these flags even for Rest or Subscription, but the getters
                // keep overriding them for those types.
                IsInput         = serializer.DeSerializeBool(stream);
                IsOutput        = serializer.DeSerializeBool(stream);
            }
            else
            {
                throw new NotSupportedException("Undefined Configuration file version:" + version.ToString());
            }
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The event is raised only when at least one handler is attached.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
