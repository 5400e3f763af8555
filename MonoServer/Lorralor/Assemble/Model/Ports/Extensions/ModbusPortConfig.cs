/*
 * Holds the per-register Modbus settings of a port and reads and writes them in a versioned binary
 * format. ModbusPortConfig wraps an array of ModbusPortConfigItem and passes the target format
 * version down to each item. Each item writes or reads a leading version byte, followed by the
 * fields that version carries. Several item properties depend on each other: Quantity is derived
 * from the read and write functions, the data type and the format version; Min and Max can follow
 * Signed and DataType; and the stored byte order is remapped for formats older than 5. Setters
 * raise PropertyChanged for the properties a change affects.
 */
using System;
using System.Collections.Generic;
using Lorralor.Assemble.Model.Communication.Modbus;
using System.ComponentModel;
using Lorralor.Assemble.Model.Serializer;
using System.IO;
using Lorralor.Assemble.Model.Connect;
namespace Lorralor.Assemble.Model.Ports.Extensions
{
    #region class ModbusPortConfigItem
    public class ModbusPortConfig : ISerializableList
    {
        /// <summary>
        /// Starts as an empty array; the serializer sees the same object through Array.
        /// </summary>
        public ModbusPortConfigItem[] Items = new ModbusPortConfigItem[0];

        public ModbusPortConfig()
        {
        }

        /// <summary>
        /// Passes the target format to every item; null slots are skipped.
        /// </summary>
        public void SetSerializeCompatiblity(SerializeVersion version)
        {
            for (int i = 0; i < Items.Length; i++)
            {
                ModbusPortConfigItem item = Items[i];
                if (item != null)
                {
                    item.SetSerializeCompatiblity(version);
                }
            }
        }

        /// <summary>
        /// Replaces the whole array with iCount new default items, so any earlier items are
        /// dropped; a negative count makes the array allocation throw.
        /// </summary>
        public void Create(int iCount)
        {
            Items = new ModbusPortConfigItem[iCount];
            for (int i = 0; i < Items.Length; i++)
            {
                Items[i] = new ModbusPortConfigItem();
            }
        }

        /// <summary>
        /// Same array object as Items, typed as System.Array for ISerializableList.
        /// </summary>
        public Array Array
        {
            get
            {
                return Items;
            }
        }
    }

    /// <summary>
    /// Settings of one Modbus value: register IDs, read and write function codes, divisor, decimal
    /// places, bounds, data type, byte order and multi-read grouping flags, plus its own format
    /// version used by Serialize and DeSerialize.
    /// </summary>
    public class ModbusPortConfigItem : ISerializeMfc, INotifyPropertyChanged
    {
        private PortConnector assignedConnector;
        private bool signed = true;
        private bool isEditable;
        private ushort registerID;
        private ushort registerIDOblerioInput;
        private ushort registerIDOblerioOutput;
        private ReadFunctions functionRead;
        private WriteFunctions functionWrite;
        private uint divisor;
        private ushort quantity;
        private byte decimalPlaces;
        private double min;
        private double max;
        private bool changeMinMaxActive;
        /// <summary>
        /// With signed defaulting to true, a new item is a signed register.
        /// </summary>
        private DataTypes dataType = DataTypes.Register;
        private ByteOrders byteOrder;
        public List<ModbusPortConfigItem> MultiConfigs = new List<ModbusPortConfigItem>();
        private bool multiReadBegin;
        private bool multiReadEnd;
        private byte readIntervalFactor;
        private string name;
        /// <summary>
        /// Format version byte that Serialize writes first; 5 is the newest layout. It also gates
        /// Quantity: at 3 or below, the stored quantity is neither kept by the setter nor returned
        /// unchanged by the getter.
        /// </summary>
        private byte serializeVersion = 5;

        /// <summary>
        /// Min and Max start at plus and minus 65535 and are not derived from the default data
        /// type; only UpdateMinMax sets type-specific ranges.
        /// </summary>
        public ModbusPortConfigItem()
        {
            IsEditable = true;

            Divisor = 1;
            ReadIntervalFactor = 1;
            Min = -65535;
            Max = 65535;
        }

        public PortConnector AssignedConnector
        {
            get
            {
                return assignedConnector;
            }
            set
            {
                assignedConnector = value;
            }
        }

        //True means that all values of this object can be edited at runtime
        //False means that the values of this object are readonly for the user
        public bool IsEditable
        {
            get
            {
                return isEditable;
            }
            set
            {
                isEditable = value;
            }
        }

        public ushort RegisterID
        {
            get
            {
                return registerID;
            }
            set
            {
                registerID = value;
            }
        }

        public ushort RegisterIDOblerioInput
        {
            get
            {
                return registerIDOblerioInput;
            }
            set
            {
                registerIDOblerioInput = value;
            }
        }

        public ushort RegisterIDOblerioOutput
        {
            get
            {
                return registerIDOblerioOutput;
            }
            set
            {
                registerIDOblerioOutput = value;
            }
        }

        public ReadFunctions FunctionRead
        {
            get
            {
                return functionRead;
            }
            // Quantity, CanEditQuantity and IsReadonlyQuantity are all computed from the function
            // codes, so their change events are raised here too.
            set
            {
                functionRead = value;
                OnPropertyChanged("FunctionRead");
                OnPropertyChanged("Quantity");
                OnPropertyChanged("CanEditQuantity");
                OnPropertyChanged("IsReadonlyQuantity");
            }
        }

        public WriteFunctions FunctionWrite
        {
            get
            {
                return functionWrite;
            }
            set
            {
                functionWrite = value;
                OnPropertyChanged("FunctionWrite");
                OnPropertyChanged("Quantity");
                OnPropertyChanged("CanEditQuantity");
                OnPropertyChanged("IsReadonlyQuantity");
            }
        }

        public uint Divisor
        {
            get
            {
                return divisor;
            }
            set
            {
                divisor = value;
            }
        }

        /// <summary>
        /// The getter can overwrite the stored quantity with a computed default, so reading it has
        /// a side effect.
        /// </summary>
        public ushort Quantity
        {
            get
            {
                // A default is computed when nothing is stored, when the user may not edit the
                // quantity, or for formats up to 3. Example: FunctionRead F3, FunctionWrite None,
                // DataType Float makes CanEditQuantity false; no coil case matches, so the data
                // type switch gives 2.
                if ((this.quantity == 0) || (!this.CanEditQuantity) || (this.serializeVersion <= 3))
                {
                    bool readDefaultQuantity = false;
                    switch (this.FunctionRead)
                    {
                        case ReadFunctions.F1_Read_Coil:
                        case ReadFunctions.F2_Read_Input:
                            // Formats up to 3 default to 16 coils, newer ones to 1. Example: F1
                            // with version 5 and nothing stored gives 1, while the same with
                            // version 3 gives 16.
                            if (this.serializeVersion > 3)
                            {
                                this.quantity = 0x1;//Read only 1 coil at as default
                            }
                            else
                            {
                                this.quantity = 0x10;//Because of compatibility: Read 16 coil at as default
                            }
                            readDefaultQuantity = true;
                            break;
                    }

                    // Write functions are checked after read ones, so a coil write overrides any
                    // value the read switch set.
                    switch (this.FunctionWrite)
                    {
                        case WriteFunctions.F5_Write_Coil:
                            this.quantity = 0x1;
                            readDefaultQuantity = true;
                            break;

                        case WriteFunctions.F15_Force_Multiple_Coils:
                            this.quantity = 0x10;
                            readDefaultQuantity = true;
                            break;
                    }

                    // Without a coil function the count follows the data type; if both functions
                    // are None the stored quantity is returned as it is, which may be 0.
                    if (!readDefaultQuantity)
                    {
                        if ((this.FunctionRead != ReadFunctions.None) || (this.FunctionWrite != WriteFunctions.None))
                        {
                            switch (this.DataType)
                            {
                                case DataTypes.Byte:
                                case DataTypes.Register:
                                    this.quantity = 0x1;
                                    break;

                                case DataTypes.Integer:
                                case DataTypes.Float:
                                    this.quantity = 0x2;
                                    break;

                                case DataTypes.Integer64:
                                case DataTypes.Float64:
                                    this.quantity = 0x4;
                                    break;

                                default:
                                    this.quantity = 0x1;
                                    break;
                            }
                        }
                    }
                }
                return this.quantity;
            }
            set
            {
                // A value is kept only when the getter would also use it; otherwise it is dropped,
                // yet the change event still fires so bindings re-read the derived value.
                if ((this.serializeVersion > 3) && (this.CanEditQuantity))
                {
                    this.quantity = value;
                }
                this.OnPropertyChanged("Quantity");
            }
        }

        /// <summary>
        /// Editable only for formats above 3 with F1 or F2 as the read function and no write
        /// function; every other combination gets a computed quantity.
        /// </summary>
        public bool CanEditQuantity
        {
            get
            {
                if ((serializeVersion > 3) && ((FunctionRead == ReadFunctions.F1_Read_Coil) || (FunctionRead == ReadFunctions.F2_Read_Input)))
                {
                    return (FunctionWrite == WriteFunctions.None);
                }
                else
                {
                    return false;
                }
            }
        }

        public bool IsReadonlyQuantity
        {
            get
            {
                return !CanEditQuantity;
            }
        }

        public byte DecimalPlaces
        {
            get
            {
                return this.decimalPlaces;
            }
            set
            {
                this.decimalPlaces = value;
            }
        }

        public double Min
        {
            get
            {
                return min;
            }
            set
            {
                min = value;
            }
        }

        public double Max
        {
            get
            {
                return max;
            }
            set
            {
                max = value;
            }
        }

        public bool Signed
        {
            get
            {
                return signed;
            }
            set
            {
                // Turning Signed off clamps negative bounds to 0; for example, the default Min of
                // -65535 becomes 0 while Max 65535 stays. With ChangeMinMaxActive set,
                // UpdateMinMax then replaces both with the range of the data type.
                signed = value;
                OnPropertyChanged("Signed");
                if ((!signed) && (Min < 0))
                {
                    Min = 0;
                    OnPropertyChanged("Min");
                }
                if ((!signed) && (Max < 0))
                {
                    Max = 0;
                    OnPropertyChanged("Max");
                }
                if (ChangeMinMaxActive)
                {
                    this.UpdateMinMax();
                }
            }
        }

        /// <summary>
        /// When true, assigning Signed or DataType resets Min and Max through UpdateMinMax.
        /// </summary>
        public bool ChangeMinMaxActive
        {
            get
            {
                return changeMinMaxActive;
            }
            set
            {
                changeMinMaxActive = value;
            }
        }

        public DataTypes DataType
        {
            get
            {
                return dataType;
            }
            set
            {
                dataType = value;
                OnPropertyChanged("DataType");
                // Quantity is announced as changed because its computed default depends on the
                // data type.
                OnPropertyChanged("Quantity");
                if (ChangeMinMaxActive)
                {
                    this.UpdateMinMax();
                }
            }
        }

        public ByteOrders ByteOrder
        {
            get
            {
                return byteOrder;
            }
            set
            {
                byteOrder = value;
            }
        }

        public bool MultiReadBegin
        {
            get
            {
                return multiReadBegin;
            }
            set
            {
                multiReadBegin = value;
                OnPropertyChanged("MultiReadBegin");
            }
        }

        public bool MultiReadEnd
        {
            get
            {
                return multiReadEnd;
            }
            set
            {
                multiReadEnd = value;
                OnPropertyChanged("MultiReadEnd");
            }
        }

        public byte ReadIntervalFactor
        {
            get
            {
                return readIntervalFactor;
            }
            set
            {
                readIntervalFactor = value;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        public bool IsBoolean
        {
            get
            {
                switch (DataType)
                {
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Sets Min and Max from dataType and signed. Byte is 0 to 255 whether signed or not. A
        /// data type with no case leaves both bounds unchanged, but both change events are still
        /// raised.
        /// </summary>
        public void UpdateMinMax()
        {
            switch (this.dataType)
            {
                case DataTypes.Byte:
                    this.Min = 0d;
                    this.Max = 255d;
                    break;

                case DataTypes.Register:
                    // A signed register gives -32768 to 32767 and an unsigned one 0 to 65535; the
                    // break inside the if skips the unsigned assignments.
                    if (this.signed)
                    {
                        this.Min = -32768d;
                        this.Max = 32767d;
                        break;
                    }
                    this.Min = 0d;
                    this.Max = 65535d;
                    break;

                case DataTypes.Integer:
                    if (this.signed)
                    {
                        this.Min = -2147483648d;
                        this.Max = 2147483647d;
                    }
                    else
                    {
                        this.Min = 0d;
                        this.Max = 4294967295d;
                    }
                    break;

                case DataTypes.Integer64:
                    if (this.signed)
                    {
                        this.Min = -9223372036854775808d;
                        this.Max = 9223372036854775807d;
                    }
                    else
                    {
                        this.Min = 0d;
                        this.Max = 9223372036854775807d;
                    }
                    break;

                case DataTypes.Float:
                    if (this.signed)
                    {
                        this.Min = -2147483648d;
                        this.Max = 2147483647d;
                    }
                    else
                    {
                        this.Min = 0d;
                        this.Max = 4294967295d;
                    }
                    break;

                case DataTypes.Float64:
                    if (this.signed)
                    {
                        this.Min = -9223372036854775808d;
                        this.Max = 9223372036854775807d;
                    }
                    else
                    {
                        this.Min = 0d;
                        this.Max = 9223372036854775807d;
                    }
                    break;
            }
            this.OnPropertyChanged("Min");
            this.OnPropertyChanged("Max");
        }

        /// <summary>
        /// Maps a program version to the item format byte: V312 to 1, V32x to 2, V33x through V510
        /// to 3, V511 and V520 to 4, and V521 or any unlisted value to 5.
        /// </summary>
        public void SetSerializeCompatiblity(SerializeVersion version)
        {
            switch (version)
            {
                default:
                    this.serializeVersion = 5;
                    return;

                case SerializeVersion.V312:
                    this.serializeVersion = 1;
                    return;

                case SerializeVersion.V32x:
                    this.serializeVersion = 2;
                    return;

                case SerializeVersion.V33x:
                case SerializeVersion.V400:
                case SerializeVersion.V410:
                case SerializeVersion.V420:
                case SerializeVersion.V500:
                case SerializeVersion.V501:
                case SerializeVersion.V502:
                case SerializeVersion.V510:
                    this.serializeVersion = 3;
                    return;

                case SerializeVersion.V511:
                case SerializeVersion.V520:
                    this.serializeVersion = 4;
                    return;

                case SerializeVersion.V521:
                    this.serializeVersion = 5;
                    return;
            }
        }

        /// <summary>
        /// Writes the version byte, then the fields in a fixed order, with each version adding
        /// fields at the end: 2 adds Signed, DataType and ByteOrder; 3 adds the two multi-read
        /// flags; 4 and above add Quantity and ReadIntervalFactor. DeSerialize must read them in
        /// exactly this order.
        /// </summary>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            stream.WriteByte(this.serializeVersion);
            stream.Write(serializer.SerializeUshort(this.RegisterID));
            // Format 1 has an extra ushort after RegisterID, written as 0 and skipped on read.
            if (this.serializeVersion == 1)
            {
                stream.Write(serializer.SerializeUshort(0));
            }
            stream.Write(serializer.SerializeUint(this.Divisor));
            stream.Write(serializer.SerializeByte(this.DecimalPlaces));
            stream.Write(serializer.SerializeByte((byte)this.FunctionRead));
            stream.Write(serializer.SerializeByte((byte)this.FunctionWrite));
            stream.Write(serializer.SerializeString(this.Name));
            stream.Write(serializer.SerializeDouble(this.Min));
            stream.Write(serializer.SerializeDouble(this.Max));
            if (this.serializeVersion > 1)
            {
                stream.Write(serializer.SerializeBool(this.Signed));
                stream.Write(serializer.SerializeByte((byte)this.DataType));
            }
            // Formats before 5 store the byte order remapped by BuildByteOrderSertialize, and
            // format 5 stores ByteOrder as it is; format 1 writes no byte order at all.
            byte byteOrder;
            if (this.serializeVersion < 5)
            {
                byteOrder = (byte)BuildByteOrderSertialize();
            }
            else
            {
                byteOrder = (byte)this.ByteOrder;
            }
            if (this.serializeVersion > 1)
            {
                stream.Write(serializer.SerializeByte(byteOrder));
            }
            if (this.serializeVersion > 2)
            {
                stream.Write(serializer.SerializeBool(this.MultiReadBegin));
                stream.Write(serializer.SerializeBool(this.MultiReadEnd));
            }
            if (this.serializeVersion > 3)
            {
                // Written through the getter, so a computed default is stored rather than
                // necessarily the raw field.
                stream.Write(serializer.SerializeUshort(this.Quantity));
                stream.Write(serializer.SerializeByte(this.ReadIntervalFactor));
            }
        }

        /// <summary>
        /// Remaps ByteOrder by function code and Quantity for formats before 5, both when writing
        /// and after reading. A coil read keeps the order, while an input read or single-register
        /// write always gives Low_Reg_High_Byte. Any function not handled below keeps ByteOrder.
        /// </summary>
        private ByteOrders BuildByteOrderSertialize()
        {
            switch (this.FunctionRead)
            {
                case ReadFunctions.F1_Read_Coil:
                    return this.ByteOrder;

                case ReadFunctions.F2_Read_Input:
                    return ByteOrders.Low_Reg_High_Byte;

                case ReadFunctions.F3_Read_Holding_Registers:
                case ReadFunctions.F4_Read_Input_Registers:
                    // For F3 or F4 with more than one register, the register half is swapped and
                    // the byte half kept; for example, High_Reg_Low_Byte becomes Low_Reg_Low_Byte.
                    // With one register, the register half becomes Low_Reg and the byte half is
                    // kept.
                    if (this.Quantity > 1)
                    {
                        switch (this.ByteOrder)
                        {
                            case ByteOrders.High_Reg_High_Byte:
                                return ByteOrders.Low_Reg_High_Byte;

                            case ByteOrders.High_Reg_Low_Byte:
                                return ByteOrders.Low_Reg_Low_Byte;

                            case ByteOrders.Low_Reg_High_Byte:
                                return ByteOrders.High_Reg_High_Byte;

                            case ByteOrders.Low_Reg_Low_Byte:
                                return ByteOrders.High_Reg_Low_Byte;
                        }
                        break;
                    }
                    else
                    {
                        switch (this.ByteOrder)
                        {
                            case ByteOrders.High_Reg_High_Byte:
                                return ByteOrders.Low_Reg_High_Byte;

                            case ByteOrders.High_Reg_Low_Byte:
                                return ByteOrders.Low_Reg_Low_Byte;

                            case ByteOrders.Low_Reg_High_Byte:
                                return ByteOrders.Low_Reg_High_Byte;

                            case ByteOrders.Low_Reg_Low_Byte:
                                return ByteOrders.Low_Reg_Low_Byte;
                        }
                        break;
                    }

                case ReadFunctions.None:
                    switch (this.FunctionWrite)
                    {
                        case WriteFunctions.F6_Write_Single_Register:
                            return ByteOrders.Low_Reg_High_Byte;

                        case WriteFunctions.F16_Write_Multiple_Registers:
                            // For F16 with more than one register, the byte half flips and the
                            // register half stays; for example, High_Reg_High_Byte becomes
                            // High_Reg_Low_Byte. With one register, the result is Low_Reg with the
                            // byte half flipped.
                            if (this.Quantity > 1)
                            {
                                switch (this.ByteOrder)
                                {
                                    case ByteOrders.High_Reg_High_Byte:
                                        return ByteOrders.High_Reg_Low_Byte;

                                    case ByteOrders.High_Reg_Low_Byte:
                                        return ByteOrders.High_Reg_High_Byte;

                                    case ByteOrders.Low_Reg_High_Byte:
                                        return ByteOrders.Low_Reg_Low_Byte;

                                    case ByteOrders.Low_Reg_Low_Byte:
                                        return ByteOrders.Low_Reg_High_Byte;
                                }
                                break;
                            }
                            else
                            {
                                switch (this.ByteOrder)
                                {
                                    case ByteOrders.High_Reg_High_Byte:
                                        return ByteOrders.Low_Reg_Low_Byte;

                                    case ByteOrders.High_Reg_Low_Byte:
                                        return ByteOrders.Low_Reg_High_Byte;

                                    case ByteOrders.Low_Reg_High_Byte:
                                        return ByteOrders.Low_Reg_Low_Byte;

                                    case ByteOrders.Low_Reg_Low_Byte:
                                        return ByteOrders.Low_Reg_High_Byte;
                                }
                                break;
                            }
                    }
                    break;
            }
            return this.ByteOrder;
        }

        /// <summary>
        /// The version byte is read and stored first because the Quantity setter and getter and the
        /// final remap all depend on it. Fields absent from older formats keep their current
        /// values. Versions 0 or above 5 throw, and so does an exhausted stream, since ReadByte's
        /// -1 cast to byte is 255.
        /// </summary>
        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            byte version = (byte)stream.ReadByte();
            this.serializeVersion = version;
            switch (version)
            {
                case 0x05:
                case 0x04:
                    this.RegisterID = serializer.DeSerializeUshort(stream);
                    this.Divisor = serializer.DeSerializeUint(stream);
                    this.DecimalPlaces = (byte)stream.ReadByte();
                    // The function codes are set before Quantity is read because CanEditQuantity
                    // depends on them.
                    this.FunctionRead = (ReadFunctions)((byte)stream.ReadByte());
                    this.FunctionWrite = (WriteFunctions)((byte)stream.ReadByte());
                    this.Name = serializer.DeSerializeString(stream);
                    this.Min = serializer.DeSerializeDouble(stream);
                    this.Max = serializer.DeSerializeDouble(stream);
                    // Signed and DataType go through their setters: unsigned clamps negative
                    // bounds to 0, and with ChangeMinMaxActive set, the Min and Max just read are
                    // replaced by the type range.
                    this.Signed = serializer.DeSerializeBool(stream);
                    this.DataType = (DataTypes)((byte)stream.ReadByte());
                    this.ByteOrder = (ByteOrders)((byte)stream.ReadByte());
                    this.MultiReadBegin = serializer.DeSerializeBool(stream);
                    this.MultiReadEnd = serializer.DeSerializeBool(stream);
                    // Kept only if CanEditQuantity holds for the functions read above; otherwise
                    // the getter computes a value.
                    this.Quantity = serializer.DeSerializeUshort(stream);
                    this.ReadIntervalFactor = (byte)stream.ReadByte();
                    break;

                case 0x03:
                    this.RegisterID = serializer.DeSerializeUshort(stream);
                    this.Divisor = serializer.DeSerializeUint(stream);
                    this.DecimalPlaces = (byte)stream.ReadByte();
                    this.FunctionRead = (ReadFunctions)((byte)stream.ReadByte());
                    this.FunctionWrite = (WriteFunctions)((byte)stream.ReadByte());
                    this.Name = serializer.DeSerializeString(stream);
                    this.Min = serializer.DeSerializeDouble(stream);
                    this.Max = serializer.DeSerializeDouble(stream);
                    this.Signed = serializer.DeSerializeBool(stream);
                    this.DataType = (DataTypes)((byte)stream.ReadByte());
                    this.ByteOrder = (ByteOrders)((byte)stream.ReadByte());
                    this.MultiReadBegin = serializer.DeSerializeBool(stream);
                    this.MultiReadEnd = serializer.DeSerializeBool(stream);
                    break;

                case 0x02:
                    this.RegisterID = serializer.DeSerializeUshort(stream);
                    this.Divisor = serializer.DeSerializeUint(stream);
                    this.DecimalPlaces = (byte)stream.ReadByte();
                    this.FunctionRead = (ReadFunctions)((byte)stream.ReadByte());
                    this.FunctionWrite = (WriteFunctions)((byte)stream.ReadByte());
                    this.Name = serializer.DeSerializeString(stream);
                    this.Min = serializer.DeSerializeDouble(stream);
                    this.Max = serializer.DeSerializeDouble(stream);
                    this.Signed = serializer.DeSerializeBool(stream);
                    this.DataType = (DataTypes)((byte)stream.ReadByte());
                    this.ByteOrder = (ByteOrders)((byte)stream.ReadByte());
                    break;

                case 0x01:
                    this.RegisterID = serializer.DeSerializeUshort(stream);
                    // Reads and discards the placeholder ushort of format 1.
                    serializer.DeSerializeUshort(stream);
                    this.Divisor = serializer.DeSerializeUint(stream);
                    this.DecimalPlaces = (byte)stream.ReadByte();
                    this.FunctionRead = (ReadFunctions)((byte)stream.ReadByte());
                    this.FunctionWrite = (WriteFunctions)((byte)stream.ReadByte());
                    this.Name = serializer.DeSerializeString(stream);
                    this.Min = serializer.DeSerializeDouble(stream);
                    this.Max = serializer.DeSerializeDouble(stream);
                    break;

                default:
                    throw new NotSupportedException("this should never be happen: " + version.ToString());
            }
            // The byte order read from an older format is passed through the same mapping that
            // Serialize applies; format 1 stores none, so the existing ByteOrder is mapped.
            if (this.serializeVersion < 5)
            {
                this.ByteOrder = this.BuildByteOrderSertialize();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
		#region OnPropertyChanged
		/// <summary>
		/// Copies the delegate to a local so a handler removed by another thread between the null
		/// check and the call cannot cause a NullReferenceException.
		/// </summary>
		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		#endregion
	}
	#endregion
}
