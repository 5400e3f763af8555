/*
 * Gives managed code one entry point to a native Modbus stack library that comes as separate
 * 32-bit and 64-bit DLLs. Two binding classes declare the same Cdecl exports against each DLL. The
 * static dispatcher chooses one of them on every call from Environment.Is64BitProcess. P/Invoke
 * resolves an import only on its first call, and the conditional operator evaluates only the
 * chosen branch, so only the DLL that matches the process bitness is ever loaded. Calling the
 * other binding class directly would try to load a DLL of the wrong bitness and fail with a
 * BadImageFormatException, so callers go through the dispatcher.
 */
using System;
using System.Runtime.InteropServices;

namespace Lorralor.Assemble.Model.Communication.Modbus
{
    /// <summary>
    /// Bindings to the 32-bit build. Each extern is resolved from that DLL only when it is first
    /// called, so merely referencing this class in a 64-bit process loads nothing.
    /// </summary>
    class ConnectModbusBasex86
    {
        /// <summary>
        /// This has to be a compile-time constant because DllImport attribute arguments are fixed
        /// at compile time. That is why each bitness needs its own class instead of one file name
        /// chosen at runtime.
        /// </summary>
        internal const string MODBUS_API_DLL_FILENAME = "CASModbusStack_Win32_Release.dll";

        [DllImport(ConnectModbusBasex86.MODBUS_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ModbusStack_GetAPIMajorVersion")]
        public static extern UInt32 ModbusStack_GetAPIMajorVersion();

        [DllImport(ConnectModbusBasex86.MODBUS_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ModbusStack_GetAPIMinorVersion")]
        public static extern UInt32 ModbusStack_GetAPIMinorVersion();

        /// <summary>
        /// A byte array is blittable, so the marshaller pins it and passes its address. Bytes the
        /// native side writes into it appear in the caller's array after the call.
        /// </summary>
        [DllImport(ConnectModbusBasex86.MODBUS_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ModbusStack_BuildReadRequest")]
        public static extern UInt32 ModbusStack_BuildReadRequest(byte[] message, UInt16 message_length, byte address, byte function, UInt16 startingAddress, UInt16 quantity);

        [DllImport(ConnectModbusBasex86.MODBUS_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ModbusStack_BuildWriteRequest")]
        public static extern UInt32 ModbusStack_BuildWriteRequest(byte[] message, UInt16 message_length, byte address, byte function, UInt16 startingAddress, UInt16 value);

        [DllImport(ConnectModbusBasex86.MODBUS_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ModbusStack_BuildWriteMultipleRequest")]
        public static extern UInt32 ModbusStack_BuildWriteMultipleRequest(byte[] message, UInt16 message_length, byte address, byte function, UInt16 startingAddress, UInt16[] values, UInt16 quantity);

        /// <summary>
        /// The three pointer parameters must point to storage that stays fixed for the duration of
        /// the call, such as stack locals or fixed fields, which is why this declaration and every
        /// caller need an unsafe context. valueCountMax is a byte, so the limit passed to the
        /// native side can be at most 255.
        /// </summary>
        [DllImport(ConnectModbusBasex86.MODBUS_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ModbusStack_DecodeResponse")]
        public unsafe static extern UInt32 ModbusStack_DecodeResponse(byte[] message, UInt16 message_length, byte* address, byte* function, UInt16* quantity, UInt16[] value, Byte valueCountMax);

        [DllImport(ConnectModbusBasex86.MODBUS_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ModbusStack_init")]
        public static extern UInt32 ModbusStack_init(UInt16 deviceID, byte type);

    }

    /// <summary>
    /// Same entry points and signatures as the 32-bit bindings, bound to the 64-bit DLL. The two
    /// classes must be kept in step whenever an export is added or changed.
    /// </summary>
    class ConnectModbusBasex64
    {
        internal const string MODBUS_API_DLL_FILENAME = "CASModbusStack_x64_Release.dll";

        [DllImport(ConnectModbusBasex64.MODBUS_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ModbusStack_GetAPIMajorVersion")]
        public static extern UInt32 ModbusStack_GetAPIMajorVersion();

        [DllImport(ConnectModbusBasex64.MODBUS_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ModbusStack_GetAPIMinorVersion")]
        public static extern UInt32 ModbusStack_GetAPIMinorVersion();

        [DllImport(ConnectModbusBasex64.MODBUS_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ModbusStack_BuildReadRequest")]
        public static extern UInt32 ModbusStack_BuildReadRequest(byte[] message, UInt16 message_length, byte address, byte function, UInt16 startingAddress, UInt16 quantity);

        [DllImport(ConnectModbusBasex64.MODBUS_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ModbusStack_BuildWriteRequest")]
        public static extern UInt32 ModbusStack_BuildWriteRequest(byte[] message, UInt16 message_length, byte address, byte function, UInt16 startingAddress, UInt16 value);

        [DllImport(ConnectModbusBasex64.MODBUS_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ModbusStack_BuildWriteMultipleRequest")]
        public static extern UInt32 ModbusStack_BuildWriteMultipleRequest(byte[] message, UInt16 message_length, byte address, byte function, UInt16 startingAddress, UInt16[] values, UInt16 quantity);

        [DllImport(ConnectModbusBasex64.MODBUS_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ModbusStack_DecodeResponse")]
        public unsafe static extern UInt32 ModbusStack_DecodeResponse(byte[] message, UInt16 message_length, byte* address, byte* function, UInt16* quantity, UInt16[] value, Byte valueCountMax);

        [DllImport(ConnectModbusBasex64.MODBUS_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ModbusStack_init")]
        public static extern UInt32 ModbusStack_init(UInt16 deviceID, byte type);
    }

    /// <summary>
    /// Every member checks Is64BitProcess on each call and forwards its arguments unchanged, so
    /// return values and writes into arrays or pointers are exactly those of the native function.
    /// </summary>
    internal static class ModbusBaseAnyCpu
    {

        /// <summary>
        /// Reports the DLL file name that matches this process's bitness. Reading it loads nothing.
        /// </summary>
        internal static string MODBUS_API_DLL_FILENAME
        {
            get {
                return System.Environment.Is64BitProcess
                    ? ConnectModbusBasex64.MODBUS_API_DLL_FILENAME
                    : ConnectModbusBasex86.MODBUS_API_DLL_FILENAME;
            }
        }

        internal static UInt32 ModbusStack_GetAPIMajorVersion()
        {
            return System.Environment.Is64BitProcess
                ? ConnectModbusBasex64.ModbusStack_GetAPIMajorVersion()
                : ConnectModbusBasex86.ModbusStack_GetAPIMajorVersion();
        }


        internal static UInt32 ModbusStack_GetAPIMinorVersion()
        {
            return System.Environment.Is64BitProcess
                ? ConnectModbusBasex64.ModbusStack_GetAPIMinorVersion()
                : ConnectModbusBasex86.ModbusStack_GetAPIMinorVersion();
        }

        internal static UInt32 ModbusStack_BuildReadRequest(byte[] message, UInt16 message_length, byte address, byte function, UInt16 startingAddress, UInt16 quantity)
        {
            return System.Environment.Is64BitProcess
                ? ConnectModbusBasex64.ModbusStack_BuildReadRequest(message, message_length, address, function, startingAddress, quantity)
                : ConnectModbusBasex86.ModbusStack_BuildReadRequest(message, message_length, address, function, startingAddress, quantity);
        }

        internal static UInt32 ModbusStack_BuildWriteRequest(byte[] message, UInt16 message_length, byte address, byte function, UInt16 startingAddress, UInt16 value)
        {
            return System.Environment.Is64BitProcess
                ? ConnectModbusBasex64.ModbusStack_BuildWriteRequest(message, message_length, address, function, startingAddress, value)
                : ConnectModbusBasex86.ModbusStack_BuildWriteRequest(message, message_length, address, function, startingAddress, value);
        }

        internal static UInt32 ModbusStack_BuildWriteMultipleRequest(byte[] message, UInt16 message_length, byte address, byte function, UInt16 startingAddress, UInt16[] values, UInt16 quantity)
        {
            return System.Environment.Is64BitProcess
                ? ConnectModbusBasex64.ModbusStack_BuildWriteMultipleRequest(message, message_length, address, function, startingAddress, values, quantity)
                : ConnectModbusBasex86.ModbusStack_BuildWriteMultipleRequest(message, message_length, address, function, startingAddress, values, quantity);
        }

        /// <summary>
        /// Pointers and arrays pass straight through, so the caller must keep the pointed-to
        /// storage fixed until this returns.
        /// </summary>
        internal unsafe static UInt32 ModbusStack_DecodeResponse(byte[] message, UInt16 message_length, byte* address, byte* function, UInt16* quantity, UInt16[] value, Byte valueCountMax)
        {
            return System.Environment.Is64BitProcess
                ? ConnectModbusBasex64.ModbusStack_DecodeResponse(message, message_length, address, function, quantity, value, valueCountMax)
                : ConnectModbusBasex86.ModbusStack_DecodeResponse(message, message_length, address, function, quantity, value, valueCountMax);
        }

        /// <summary>
        /// Forwards to the native init export. Nothing here records whether it has been called, so
        /// any ordering against the build and decode calls is left to the caller and the native
        /// library.
        /// </summary>
        internal static UInt32 ModbusStack_init(UInt16 deviceID, byte type)
        {
            return System.Environment.Is64BitProcess
                ? ConnectModbusBasex64.ModbusStack_init(deviceID, type)
                : ConnectModbusBasex86.ModbusStack_init(deviceID, type);
        }
    }
}
