using System;
using System.Runtime.InteropServices;

namespace Lorralor.Assemble.Model.PHOENIX
{
    /// <summary>
    /// One GDS variable of the PLC: its I/O buffer, offset and type, the bytes last read or to be
    /// written (IoBuffer), and the scaling between raw values and port values. Inp, Out, Low and
    /// Reset link the contexts that belong together (read-back, serial answer, low word, reset bit).
    /// </summary>
    public class ArpPlcIoContext
    {
        public string NodeIdName;
        public IntPtr GdsBuffer;
        public IntPtr Offset;
        public IntPtr BitOffset;
        public ArpPlcDataTypes DataType;
        public int DataCount;
        public bool IsComPort;
        public bool IsScaling;
        public bool Check8000;
        public double ScaleFromMin;
        public double ScaleFromMax;
        public double ScaleToMin;
        public double ScaleToMax;
        public byte[] IoBuffer;
        public int Timeout;
        public byte LastRead;
        public byte LastWrite;
        public long LastReadTicks;
        public ArpPlcIoContext Inp;
        public ArpPlcIoContext Out;
        public ArpPlcIoContext Low;
        public ArpPlcIoContext Reset;
        private int digits;

        /// <summary>
        /// A single bit of the byte at offset; min and max are the port values of 0 and 1.
        /// </summary>
        public ArpPlcIoContext(string nodeIdName, IntPtr gdsBuffer, IntPtr offset, IntPtr bitOffset, double min, double max)
        {
            NodeIdName = nodeIdName;
            GdsBuffer = gdsBuffer;
            Offset = offset;
            BitOffset = bitOffset;
            DataType = ArpPlcDataTypes.Bool;
            DataCount = 1;
            ScaleToMin = min;
            ScaleToMax = max;
            IoBuffer = new byte[1];
        }

        /// <summary>
        /// dataCount values of dataType, unscaled (a serial module's process data when isComPort).
        /// </summary>
        public ArpPlcIoContext(string nodeIdName, IntPtr gdsBuffer, IntPtr offset, ArpPlcDataTypes dataType, int dataCount, int digits, bool isComPort)
            : this(nodeIdName, gdsBuffer, offset, dataType, dataCount, digits, 0, 0, 0, 1)
        {
            IsComPort = isComPort;
        }

        /// <summary>
        /// Raw values from scaleFromMin..scaleFromMax are port values scaleToMin..scaleToMax,
        /// rounded to digits decimals.
        /// </summary>
        public ArpPlcIoContext(string nodeIdName, IntPtr gdsBuffer, IntPtr offset, ArpPlcDataTypes dataType, int dataCount, int digits,
            double scaleFromMin, double scaleFromMax, double scaleToMin, double scaleToMax)
        {
            NodeIdName = nodeIdName;
            GdsBuffer = gdsBuffer;
            Offset = offset;
            DataType = dataType;
            DataCount = dataCount;
            this.digits = digits;
            ScaleFromMin = scaleFromMin;
            ScaleFromMax = scaleFromMax;
            ScaleToMin = scaleToMin;
            ScaleToMax = scaleToMax;
            IsScaling = scaleFromMin != scaleFromMax;
            IoBuffer = new byte[Math.Max(1, dataCount) * SizeOf(dataType)];
        }

        private static int SizeOf(ArpPlcDataTypes dataType)
        {
            switch (dataType)
            {
                case ArpPlcDataTypes.INT:
                case ArpPlcDataTypes.UINT:
                case ArpPlcDataTypes.WORD:
                    return 2;
                case ArpPlcDataTypes.DINT:
                case ArpPlcDataTypes.UDINT:
                case ArpPlcDataTypes.DWORD:
                case ArpPlcDataTypes.REAL:
                case ArpPlcDataTypes.TIME:
                    return 4;
                case ArpPlcDataTypes.LINT:
                case ArpPlcDataTypes.ULINT:
                case ArpPlcDataTypes.LWORD:
                case ArpPlcDataTypes.LTIME:
                case ArpPlcDataTypes.LDATE:
                case ArpPlcDataTypes.LTOD:
                case ArpPlcDataTypes.LDT:
                    return 8;
                default:
                    return 1;
            }
        }

        public bool IoBit
        {
            get { return (IoBuffer[0] & (1 << (int)BitOffset)) != 0; }
        }

        public void FillIoBuffer(byte value)
        {
            for (int i = 0; i < IoBuffer.Length; i++)
            {
                IoBuffer[i] = value;
            }
        }

        /// <summary>
        /// Copies the variable from the PLC buffer handed out by ArpPlcGds_BeginRead.
        /// </summary>
        public void ReadBytes(IntPtr readBuffer)
        {
            Marshal.Copy(readBuffer + (int)Offset, IoBuffer, 0, IoBuffer.Length);
        }

        /// <summary>
        /// Copies the variable into the PLC buffer handed out by ArpPlcGds_BeginWrite; a bit
        /// leaves the other bits of its byte as they are.
        /// </summary>
        public void WriteBytes(IntPtr writeBuffer)
        {
            IntPtr target = writeBuffer + (int)Offset;
            if (DataType == ArpPlcDataTypes.Bool)
            {
                int mask = 1 << (int)BitOffset;
                Marshal.WriteByte(target, (byte)((Marshal.ReadByte(target) & ~mask) | (IoBuffer[0] & mask)));
                return;
            }
            Marshal.Copy(IoBuffer, 0, target, IoBuffer.Length);
        }

        /// <summary>
        /// Bit n of the buffer as port value: ScaleToMax when set, else ScaleToMin.
        /// </summary>
        public double GetAsBoolean(int bit)
        {
            return bit / 8 < IoBuffer.Length && (IoBuffer[bit / 8] & (1 << (bit % 8))) != 0 ? ScaleToMax : ScaleToMin;
        }

        /// <summary>
        /// The port value of the buffer. With Check8000 a 16-bit raw value 0x80nn is the module's
        /// diagnostic code: err = nn (1 over range, 2 timeout, 4 defect, ...), and 0 is returned.
        /// </summary>
        public double GetAsDouble(out int err)
        {
            err = 0;
            if (DataType == ArpPlcDataTypes.Bool)
            {
                return IoBit ? ScaleToMax : ScaleToMin;
            }
            if (Check8000 && IoBuffer.Length >= 2)
            {
                ushort code = BitConverter.ToUInt16(IoBuffer, 0);
                if ((code & 0xFF00) == 0x8000 && (code & 0xFF) != 0)
                {
                    err = code & 0xFF;
                    return 0;
                }
            }
            double raw;
            switch (DataType)
            {
                case ArpPlcDataTypes.SINT: raw = (sbyte)IoBuffer[0]; break;
                case ArpPlcDataTypes.INT: raw = BitConverter.ToInt16(IoBuffer, 0); break;
                case ArpPlcDataTypes.UINT:
                case ArpPlcDataTypes.WORD: raw = BitConverter.ToUInt16(IoBuffer, 0); break;
                case ArpPlcDataTypes.DINT: raw = BitConverter.ToInt32(IoBuffer, 0); break;
                case ArpPlcDataTypes.UDINT:
                case ArpPlcDataTypes.DWORD: raw = BitConverter.ToUInt32(IoBuffer, 0); break;
                case ArpPlcDataTypes.REAL: raw = BitConverter.ToSingle(IoBuffer, 0); break;
                case ArpPlcDataTypes.LINT: raw = BitConverter.ToInt64(IoBuffer, 0); break;
                case ArpPlcDataTypes.ULINT:
                case ArpPlcDataTypes.LWORD: raw = BitConverter.ToUInt64(IoBuffer, 0); break;
                default: raw = IoBuffer[0]; break;
            }
            if (!IsScaling)
            {
                return raw;
            }
            return Math.Round(ScaleToMin + (raw - ScaleFromMin) * (ScaleToMax - ScaleToMin) / (ScaleFromMax - ScaleFromMin), digits);
        }

        /// <summary>
        /// Puts a port value into the buffer as raw value (a bit is set above ScaleToMin).
        /// </summary>
        public void SetAsDouble(double value)
        {
            if (DataType == ArpPlcDataTypes.Bool)
            {
                int mask = 1 << (int)BitOffset;
                IoBuffer[0] = (byte)(value > ScaleToMin ? IoBuffer[0] | mask : IoBuffer[0] & ~mask);
                return;
            }
            double raw = IsScaling ? ScaleFromMin + (value - ScaleToMin) * (ScaleFromMax - ScaleFromMin) / (ScaleToMax - ScaleToMin) : value;
            raw = DataType == ArpPlcDataTypes.REAL ? raw : Math.Round(raw);
            byte[] bytes;
            switch (DataType)
            {
                case ArpPlcDataTypes.SINT: bytes = new[] { (byte)(sbyte)raw }; break;
                case ArpPlcDataTypes.INT: bytes = BitConverter.GetBytes((short)raw); break;
                case ArpPlcDataTypes.UINT:
                case ArpPlcDataTypes.WORD: bytes = BitConverter.GetBytes((ushort)raw); break;
                case ArpPlcDataTypes.DINT: bytes = BitConverter.GetBytes((int)raw); break;
                case ArpPlcDataTypes.UDINT:
                case ArpPlcDataTypes.DWORD: bytes = BitConverter.GetBytes((uint)raw); break;
                case ArpPlcDataTypes.REAL: bytes = BitConverter.GetBytes((float)raw); break;
                case ArpPlcDataTypes.LINT: bytes = BitConverter.GetBytes((long)raw); break;
                case ArpPlcDataTypes.ULINT:
                case ArpPlcDataTypes.LWORD: bytes = BitConverter.GetBytes((ulong)raw); break;
                default: bytes = new[] { (byte)raw }; break;
            }
            Array.Copy(bytes, IoBuffer, Math.Min(bytes.Length, IoBuffer.Length));
        }
    }
}
