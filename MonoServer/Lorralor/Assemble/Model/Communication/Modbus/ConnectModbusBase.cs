using System;
using System.Linq;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Ports.Extensions;

namespace Lorralor.Assemble.Model.Communication.Modbus
{
    /// <summary>
    /// Modbus frames shared by the TCP and the RTU link. The static builders and decoders take a
    /// frame type: 0 is a Modbus TCP frame (MBAP header of transaction id, protocol 0, length and
    /// unit id, then the PDU from byte 7), 1 is an RTU frame (address, PDU from byte 1, CRC-16 low
    /// byte first).
    /// </summary>
    public abstract class ConnectModbusBase
    {
        private static int _transactionId;
        protected byte[] _write_message = new byte[260];
        protected byte[] _response_message = new byte[260];

        protected ConnectModbusBase(CommunicationInterface ci)
        {
            ComInterface = ci;
        }

        public CommunicationInterface ComInterface { get; }

        /// <summary>
        /// Frame type of this link for ResponseMatchRequest: 0 TCP, 1 RTU.
        /// </summary>
        protected virtual byte FrameType => 0;

        public abstract void Connect();
        public abstract bool IsOpen();
        public abstract void Disconnect();
        public abstract DoubleN Read(byte address, ModbusPortConfigItem config, bool trace);
        public abstract DoubleN Read(byte address, ushort registerID, ReadFunctions function, ushort count, bool trace, DataTypes dataType, bool signed, ByteOrders order);
        public abstract DoubleN ReadDouble(byte address, ushort registerID, ReadFunctions function, ushort count, bool trace, DataTypes dataType, bool signed, ByteOrders order);
        public abstract DoubleN[] ReadMulti(byte address, ModbusPortConfigItem config, bool trace);
        public abstract DoubleN[] ReadMulti(byte address, ReadFunctions function, ushort startRegister, ushort quantity, bool trace);
        public abstract bool Write(byte address, ModbusPortConfigItem config, double value, bool trace);
        public abstract bool WriteCoil(byte address, ushort registerId, bool value, bool trace, out bool errorResponse);
        public abstract bool WriteRegister(byte address, ushort registerId, ushort value, bool trace, out bool errorResponse);
        public abstract bool WriteRegisterDouble(byte address, ushort registerId, ushort value, bool trace);
        public abstract bool WriteMultiRegister(byte address, ushort registerId, ushort[] value, bool trace);

        /// <summary>
        /// Unsigned big-endian register read with the standard byte order.
        /// </summary>
        public DoubleN Read(byte address, ushort registerID, ReadFunctions function, ushort count, bool trace, DataTypes dataType)
        {
            return Read(address, registerID, function, count, trace, dataType, false, ByteOrders.Low_Reg_High_Byte);
        }

        #region frames
        /// <summary>
        /// Writes the header in front of a PDU of pduLength bytes that already stands at its
        /// offset (7 for TCP, 1 for RTU) and returns the frame length.
        /// </summary>
        private static uint FinishFrame(byte type, byte address, byte[] message, int pduLength)
        {
            if (type == 0)
            {
                int id = System.Threading.Interlocked.Increment(ref _transactionId) & 0xFFFF;
                message[0] = (byte)(id >> 8);
                message[1] = (byte)id;
                message[2] = 0;
                message[3] = 0;
                message[4] = (byte)((pduLength + 1) >> 8);
                message[5] = (byte)(pduLength + 1);
                message[6] = address;
                return (uint)(7 + pduLength);
            }
            message[0] = address;
            ushort crc = Crc16(message, 1 + pduLength);
            message[1 + pduLength] = (byte)crc;
            message[2 + pduLength] = (byte)(crc >> 8);
            return (uint)(3 + pduLength);
        }

        private static int PduOffset(byte type)
        {
            return type == 0 ? 7 : 1;
        }

        /// <summary>
        /// Modbus CRC-16 (polynomial 0xA001 reflected, start 0xFFFF) over the first length bytes.
        /// </summary>
        public static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++)
                {
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
                }
            }
            return crc;
        }

        private static uint FormatPdu(byte type, byte address, byte function, ushort register, ushort value, byte[] message)
        {
            int p = PduOffset(type);
            message[p] = function;
            message[p + 1] = (byte)(register >> 8);
            message[p + 2] = (byte)register;
            message[p + 3] = (byte)(value >> 8);
            message[p + 4] = (byte)value;
            return FinishFrame(type, address, message, 5);
        }

        /// <summary>
        /// Read request: function, start register and count of registers or bits.
        /// </summary>
        public static void FormatModbusMessage(byte type, byte address, ushort registerID, byte function, ushort count, byte[] message, out uint length)
        {
            length = FormatPdu(type, address, function, registerID, count, message);
        }

        /// <summary>
        /// Single coil write (function 5): on is sent as FF00, off as 0000.
        /// </summary>
        public static void SetMessageBase(byte type, byte address, ushort registerId, bool value, byte[] message, out uint length)
        {
            length = FormatPdu(type, address, (byte)WriteFunctions.F5_Write_Coil, registerId, (ushort)(value ? 0xFF00 : 0), message);
        }

        /// <summary>
        /// Single register write (function 6).
        /// </summary>
        public static void SetMessageBase(byte type, byte address, ushort registerId, ushort value, byte[] message, out uint length)
        {
            length = FormatPdu(type, address, (byte)WriteFunctions.F6_Write_Single_Register, registerId, value, message);
        }

        /// <summary>
        /// Multiple register write (function 16) of the given words.
        /// </summary>
        public static void SetMessageBase(byte type, byte address, ushort registerId, ushort[] values, byte[] message, out uint length)
        {
            byte[] data = new byte[values.Length * 2];
            for (int i = 0; i < values.Length; i++)
            {
                data[2 * i] = (byte)(values[i] >> 8);
                data[2 * i + 1] = (byte)values[i];
            }
            length = FormatMultiple(type, address, (byte)WriteFunctions.F16_Write_Multiple_Registers, registerId, (ushort)values.Length, data, message);
        }

        /// <summary>
        /// Write request for a configured item: the value goes out with the item's write function,
        /// data type and byte order. Negative values of a single register are sent as two's
        /// complement; a multiple-coil write sends the value's low bits as the coil states.
        /// </summary>
        public static void SetMessageBase(byte type, byte address, ModbusPortConfigItem config, double value, bool trace, byte[] message, out uint length)
        {
            switch (config.FunctionWrite)
            {
                case WriteFunctions.F5_Write_Coil:
                    SetMessageBase(type, address, config.RegisterID, value > 0, message, out length);
                    return;
                case WriteFunctions.F6_Write_Single_Register:
                    SetMessageBase(type, address, config.RegisterID, value < 0 ? (ushort)(short)value : (ushort)value, message, out length);
                    return;
                case WriteFunctions.F15_Force_Multiple_Coils:
                    ushort bits = value < 0 ? (ushort)(short)value : (ushort)value;
                    length = FormatMultiple(type, address, (byte)config.FunctionWrite, config.RegisterID, config.Quantity, new byte[] { (byte)bits, (byte)(bits >> 8) }.Take((config.Quantity + 7) / 8).ToArray(), message);
                    return;
                case WriteFunctions.F16_Write_Multiple_Registers:
                    byte[] data = EncodeValue(value, config.DataType, config.Signed, config.ByteOrder);
                    length = FormatMultiple(type, address, (byte)config.FunctionWrite, config.RegisterID, (ushort)(data.Length / 2), data, message);
                    return;
                default:
                    throw new NotSupportedException("Write function " + config.FunctionWrite);
            }
        }

        private static uint FormatMultiple(byte type, byte address, byte function, ushort register, ushort quantity, byte[] data, byte[] message)
        {
            int p = PduOffset(type);
            message[p] = function;
            message[p + 1] = (byte)(register >> 8);
            message[p + 2] = (byte)register;
            message[p + 3] = (byte)(quantity >> 8);
            message[p + 4] = (byte)quantity;
            message[p + 5] = (byte)data.Length;
            Array.Copy(data, 0, message, p + 6, data.Length);
            return FinishFrame(type, address, message, 6 + data.Length);
        }

        /// <summary>
        /// Builds a read request into message.
        /// </summary>
        public static void CreateCommand(byte type, byte address, ushort registerID, byte function, ushort quantity, byte[] message, out uint length)
        {
            FormatModbusMessage(type, address, registerID, function, quantity, message, out length);
        }

        /// <summary>
        /// Builds the write request of a configured item into message.
        /// </summary>
        public static void CreateCommand(byte type, byte address, ModbusPortConfigItem config, double value, bool trace, byte[] message, out uint length)
        {
            SetMessageBase(type, address, config, value, trace, message, out length);
        }
        #endregion

        #region values
        /// <summary>
        /// Position of value byte i (little-endian, as BitConverter holds it) in the wire bytes of
        /// a value of n bytes: Low_Reg puts the low word first, High_Reg the high word; High_Byte
        /// sends each word high byte first, Low_Byte low byte first.
        /// </summary>
        private static int WirePosition(int i, int n, ByteOrders order)
        {
            bool lowReg = order == ByteOrders.Low_Reg_High_Byte || order == ByteOrders.Low_Reg_Low_Byte || order == ByteOrders.Oblerio;
            bool highByte = order == ByteOrders.Low_Reg_High_Byte || order == ByteOrders.High_Reg_High_Byte;
            int word = lowReg ? i / 2 : n / 2 - 1 - i / 2;
            int inWord = highByte ? 1 - i % 2 : i % 2;
            return 2 * word + inWord;
        }

        private static byte[] EncodeValue(double value, DataTypes dataType, bool signed, ByteOrders order)
        {
            byte[] le;
            switch (dataType)
            {
                case DataTypes.Integer: le = signed ? BitConverter.GetBytes((int)value) : BitConverter.GetBytes((uint)value); break;
                case DataTypes.Float: le = BitConverter.GetBytes((float)value); break;
                case DataTypes.Integer64: le = signed ? BitConverter.GetBytes((long)value) : BitConverter.GetBytes((ulong)value); break;
                case DataTypes.Float64: le = BitConverter.GetBytes(value); break;
                default: le = signed ? BitConverter.GetBytes((short)value) : BitConverter.GetBytes((ushort)value); break;
            }
            byte[] wire = new byte[le.Length];
            for (int i = 0; i < le.Length; i++)
            {
                wire[WirePosition(i, le.Length, order)] = le[i];
            }
            return wire;
        }

        /// <summary>
        /// Value of count registers (or count bits for the coil and input functions) starting at
        /// data[offset].
        /// </summary>
        private static DoubleN DecodeData(byte[] data, int offset, ReadFunctions function, ushort count, DataTypes dataType, bool signed, ByteOrders order)
        {
            if (function == ReadFunctions.F1_Read_Coil || function == ReadFunctions.F2_Read_Input)
            {
                ulong bits = 0;
                for (int i = 0; i < (count + 7) / 8 && i < 8; i++)
                {
                    bits |= (ulong)data[offset + i] << (8 * i);
                }
                return count < 64 ? bits & ((1UL << count) - 1) : bits;
            }
            int n = dataType == DataTypes.Integer || dataType == DataTypes.Float ? 4 : dataType == DataTypes.Integer64 || dataType == DataTypes.Float64 ? 8 : 2;
            byte[] le = new byte[n];
            for (int i = 0; i < n; i++)
            {
                le[i] = data[offset + WirePosition(i, n, order)];
            }
            switch (dataType)
            {
                case DataTypes.Integer: return signed ? (double)BitConverter.ToInt32(le, 0) : BitConverter.ToUInt32(le, 0);
                case DataTypes.Float: return BitConverter.ToSingle(le, 0);
                case DataTypes.Integer64: return signed ? (double)BitConverter.ToInt64(le, 0) : BitConverter.ToUInt64(le, 0);
                case DataTypes.Float64: return BitConverter.ToDouble(le, 0);
                case DataTypes.Byte: return le[0];
                default: return signed ? (double)BitConverter.ToInt16(le, 0) : BitConverter.ToUInt16(le, 0);
            }
        }

        /// <summary>
        /// Offset of the first data byte of a read reply (after function and byte count).
        /// </summary>
        private static int DataOffset(byte[] response, int length, byte type)
        {
            int p = PduOffset(type);
            if (length < p + 2 || (response[p] & 0x80) != 0 || length < p + 2 + response[p + 1])
            {
                throw new ArgumentException("Modbus reply too short or an exception reply");
            }
            return p + 2;
        }

        public static DoubleN DecodeValue(byte[] response, int length, byte type, byte address, ModbusPortConfigItem config, bool trace)
        {
            return DecodeValue(response, length, type, address, config.FunctionRead, config.Quantity, config.DataType, config.Signed, config.ByteOrder, trace);
        }

        public static DoubleN DecodeValue(byte[] response, int length, byte type, byte address, ReadFunctions function, ushort count, DataTypes dataType, bool signed, ByteOrders order, bool trace)
        {
            return DecodeData(response, DataOffset(response, length, type), function, count, dataType, signed, order);
        }

        /// <summary>
        /// One value per item of config.MultiConfigs, each read at its register's distance from the
        /// first item (bits for the coil and input functions, words otherwise).
        /// </summary>
        public static DoubleN[] DecodeMultiValue(byte[] response, int length, byte type, byte address, ModbusPortConfigItem config, ushort count)
        {
            int offset = DataOffset(response, length, type);
            ushort first = config.MultiConfigs.First().RegisterID;
            bool bits = config.FunctionRead == ReadFunctions.F1_Read_Coil || config.FunctionRead == ReadFunctions.F2_Read_Input;
            DoubleN[] values = new DoubleN[config.MultiConfigs.Count];
            for (int i = 0; i < values.Length; i++)
            {
                ModbusPortConfigItem item = config.MultiConfigs[i];
                int distance = item.RegisterID - first;
                if (bits)
                {
                    values[i] = (response[offset + distance / 8] >> (distance % 8)) & 1;
                }
                else
                {
                    values[i] = DecodeData(response, offset + 2 * distance, config.FunctionRead, item.Quantity, item.DataType, item.Signed, item.ByteOrder);
                }
            }
            return values;
        }

        /// <summary>
        /// quantity values: one per bit for the coil and input functions, one unsigned value per
        /// register otherwise.
        /// </summary>
        public static DoubleN[] DecodeMultiValue(byte[] response, int length, byte type, byte address, byte function, ushort quantity)
        {
            int offset = DataOffset(response, length, type);
            bool bits = function == (byte)ReadFunctions.F1_Read_Coil || function == (byte)ReadFunctions.F2_Read_Input;
            DoubleN[] values = new DoubleN[quantity];
            for (int i = 0; i < quantity; i++)
            {
                values[i] = bits ? (response[offset + i / 8] >> (i % 8)) & 1 : response[offset + 2 * i] * 256 + response[offset + 2 * i + 1];
            }
            return values;
        }

        protected static DoubleN[] CreateMultiCommunicationError(ModbusPortConfigItem config)
        {
            return CreateMultiCommunicationError((ushort)config.MultiConfigs.Count);
        }

        protected static DoubleN[] CreateMultiCommunicationError(ushort count)
        {
            return Enumerable.Repeat((DoubleN)NullReasons.CommunicationFault, count).ToArray();
        }
        #endregion

        /// <summary>
        /// True when the reply belongs to the request: same transaction id, protocol and unit for
        /// TCP, same address for RTU, and the request's function code, possibly with the exception
        /// bit set (ReadResultOk then tells an exception reply apart).
        /// </summary>
        protected bool ResponseMatchRequest(byte[] request, byte[] response, int responseLength, bool trace)
        {
            int p = PduOffset(FrameType);
            if (responseLength <= p || (response[p] & 0x7F) != request[p])
            {
                return false;
            }
            if (FrameType == 0)
            {
                return response[0] == request[0] && response[1] == request[1] && response[2] == 0 && response[3] == 0 && response[6] == request[6];
            }
            return response[0] == request[0];
        }
    }
}
