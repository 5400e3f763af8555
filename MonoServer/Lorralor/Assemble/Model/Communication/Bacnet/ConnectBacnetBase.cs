/*
 * Declares the native BACnet API twice, once bound to a 32-bit build of the library and once to a
 * 64-bit build, with callback delegate types taken from BacnetBaseAnyCpu. Separately, an abstract
 * base builds BACnet confirmed-request APDUs for ReadProperty and WriteProperty of an object's
 * present value and hands them to the derived class's SendConfirmedRequest. It then checks the PDU
 * type of the reply and decodes the tagged value. The static encode and decode helpers share no
 * state; the decoders walk a byte array through a position passed by ref, so each call leaves pos
 * on the next unread byte for the caller's next step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Ports.Extensions;


namespace Lorralor.Assemble.Model.Communication.Bacnet
{
    /// <summary>
    /// Entry points bound to the Win32 build of the native library. The members match
    /// ConnectBacnetBasex64 in name and signature, apart from their order, so any change to one
    /// signature has to be made in both classes for either build to keep working.
    /// </summary>
    class ConnectBacnetBasex86
    {
        /// <summary>
        /// DllImport needs a compile-time constant, so the library name is a const that every
        /// attribute in this class refers to.
        /// </summary>
        internal const string BACNET_API_DLL_FILENAME = "CASBACnetAPIDLL_Win32_Release.dll";
        /// <summary>
        /// The three version functions take no arguments and return plain uint numbers, so they can
        /// be called before any registration.
        /// </summary>
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint BACnetAPI_GetAPIMajorVersion();

        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint BACnetAPI_GetAPIMinorVersion();

        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint BACnetAPI_GetAPIBuildVersion();

        /*! <summary>
         * Register a function to send a udp message
         * </summary>
         *
         * <param name="sendMessage">Delegate to send a udp message</param>
         */
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint BACnetAPI_RegisterSendUDPMessage([MarshalAs(UnmanagedType.FunctionPtr)]BacnetBaseAnyCpu.delegateSendMessage sendMessage);

        /*! <summary>
         * Process a BACnet/IP message.
         * </summary>
         *
         * <param name="payload">The udp message payload</param>
         * <param name="payloadLength">The length of the payload</param>
         * <param name="connectionString">The connection to the sender of the udp message</param>
         */
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint BACnetAPI_BACnetProcessMessage(byte[] payload, ushort payloadLength, byte[] connectionString, byte connectionStringLength);

        /// <summary>
        /// Both arrays are blittable bytes, so the marshaller pins them and passes pointers, and
        /// native writes into out_message land in the managed array; out_message_max_length has to
        /// fit in a ushort.
        /// </summary>
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint BACnetAPI_ProcessMessageAsXML(
            byte[] in_message,
            ushort in_message_length,
            byte[] out_message,
            ushort out_message_max_length);

        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint BACnetAPI_SetBACNetNetwork(uint network);

        /// <summary>
        /// Registers a device instance; objects registered below are keyed by that same device
        /// instance.
        /// </summary>
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint BACnetAPI_RegisterBACnetDevice(uint device_instance);
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint BACnetAPI_RegisterBACnetObject(uint device_instance, uint object_type, uint object_instnace);

        /// <summary>
        /// The delegate is marshalled as a raw function pointer, so the native side holds no
        /// reference to it; the caller must keep the delegate object alive for as long as the
        /// library may call it, or the garbage collector can free it.
        /// </summary>
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint BACnetAPI_RegisterCallbackGetPropertyReal([MarshalAs(UnmanagedType.FunctionPtr)]BacnetBaseAnyCpu.delegateCallbackGetPropertyReal callbackGetPropertyReal);

        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint BACnetAPI_RegisterCallbackGetPropertyCharString([MarshalAs(UnmanagedType.FunctionPtr)]BacnetBaseAnyCpu.delegateCallbackGetPropertyCharString callbackGetPropertyCharString);

        /// <summary>
        /// The destination goes in as a managed byte array with an explicit byte length, while the
        /// message buffer is unmanaged memory given by IntPtr and a ushort length that the caller
        /// supplies.
        /// </summary>
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort BACnetAPI_WritePropertyReal(
                        ushort network,
                        Byte[] network_address,
                        Byte network_address_length,
                        IntPtr message,
                        ushort length,
                        uint objectType,
                        uint objectInstance,
                        ushort propertyIdentifier,
                        byte priority,
                        float propertyValue);

        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort BACnetAPI_WritePropertyINT(
                        ushort network,
                        Byte[] network_address,
                        Byte network_address_length,
                        IntPtr message,
                        ushort length,
                        uint objectType,
                        uint objectInstance,
                        ushort propertyIdentifier,
                        byte priority,
                        int propertyValue);
        /// <summary>
        /// A plain bool in P/Invoke marshals by default as a 4-byte Win32 BOOL, not a single byte.
        /// </summary>
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort BACnetAPI_WritePropertyBool(
                        ushort network,
                        Byte[] network_address,
                        Byte network_address_length,
                        IntPtr message,
                        ushort length,
                        uint objectType,
                        uint objectInstance,
                        ushort propertyIdentifier,
                        byte priority,
                        bool propertyValue);
        /// <summary>
        /// Enumerated values, such as a binary object's active or inactive state, go across as
        /// uint.
        /// </summary>
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort BACnetAPI_WritePropertyEnum(
                        ushort network,
                        Byte[] network_address,
                        Byte network_address_length,
                        IntPtr message,
                        ushort length,
                        uint objectType,
                        uint objectInstance,
                        ushort propertyIdentifier,
                        byte priority,
                        uint propertyValue);

         /*! <summary>
         * Read the relevant property from the remote device
         * </summary>
         *
         * <param name="network">The network to be sent the command on</param>
         * <param name="network_address">The network address to send the command to</param>
         * <param name="network_address_length">The length of the address to send the command to</param>
         */
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort BACnetAPI_ReadProperty(
                        ushort network,
                        Byte[] network_address,
                        Byte network_address_length,
                        IntPtr message,
                        ushort length,
                        uint objectType,
                        uint objectInstance,
                        ushort propertyIdentifier);

        /// <summary>
        /// Takes the device instance, object type and property identifier, plus a ushort option
        /// value, so the option applies to that property for that type of object on that device.
        /// </summary>
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint BACnetAPI_UpdatePropertyOption(uint device_instance, uint object_type, uint propertyIdentifer, ushort propertyOption);

        /// <summary>
        /// The set-property callbacks below follow the same lifetime rule as the get-property
        /// callbacks: the native library keeps only the function pointer.
        /// </summary>
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint BACnetAPI_RegisterCallbackSetPropertyReal([MarshalAs(UnmanagedType.FunctionPtr)]BacnetBaseAnyCpu.delegateCallbackSetPropertyReal callbackSetPropertyReal);
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint BACnetAPI_RegisterCallbackSetPropertyDouble([MarshalAs(UnmanagedType.FunctionPtr)]BacnetBaseAnyCpu.delegateCallbackSetPropertyDouble callbackSetPropertyDouble);
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint BACnetAPI_RegisterCallbackSetPropertyBool([MarshalAs(UnmanagedType.FunctionPtr)]BacnetBaseAnyCpu.delegateCallbackSetPropertyBool callbackSetPropertyBool);
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint BACnetAPI_RegisterCallbackSetPropertyEnum([MarshalAs(UnmanagedType.FunctionPtr)]BacnetBaseAnyCpu.delegateCallbackSetPropertyEnum callbackSetPropertyEnum);
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint BACnetAPI_RegisterCallbackGetPropertyDouble([MarshalAs(UnmanagedType.FunctionPtr)]BacnetBaseAnyCpu.delegateCallbackGetPropertyDouble callbackGetPropertyDouble);
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint BACnetAPI_RegisterCallbackGetPropertyBool([MarshalAs(UnmanagedType.FunctionPtr)]BacnetBaseAnyCpu.delegateCallbackGetPropertyBool callbackGetPropertyBool);
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint BACnetAPI_RegisterCallbackGetPropertyEnum([MarshalAs(UnmanagedType.FunctionPtr)]BacnetBaseAnyCpu.delegateCallbackGetPropertyEnum callbackGetPropertyEnum);
        /// <summary>
        /// Same argument layout as the other WriteProperty imports, with the value passed as an
        /// unsigned 32-bit integer.
        /// </summary>
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern ushort BACnetAPI_WritePropertyUINT(
                        ushort network,
                        Byte[] network_address,
                        Byte network_address_length,
                        IntPtr message,
                        ushort length,
                        uint objectType,
                        uint objectInstance,
                        ushort propertyIdentifier,
                        byte priority,
                        uint propertyValue);
    }

    /// <summary>
    /// Entry points bound to the x64 build of the native library, with the same signatures as
    /// ConnectBacnetBasex86.
    /// </summary>
    class ConnectBacnetBasex64
    {
        /// <summary>
        /// The only member that differs from the Win32 class is this library file name.
        /// </summary>
        internal const string BACNET_API_DLL_FILENAME = "CASBACnetAPIDLL_x64_Release.dll";
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint BACnetAPI_GetAPIMajorVersion();

        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint BACnetAPI_GetAPIMinorVersion();

        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint BACnetAPI_GetAPIBuildVersion();

        /*! <summary>
         * Register a function to send a udp message
         * </summary>
         *
         * <param name="sendMessage">Delegate to send a udp message</param>
         */
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint BACnetAPI_RegisterSendUDPMessage([MarshalAs(UnmanagedType.FunctionPtr)]BacnetBaseAnyCpu.delegateSendMessage sendMessage);

        /*! <summary>
         * Process a BACnet/IP message.
         * </summary>
         *
         * <param name="payload">The udp message payload</param>
         * <param name="payloadLength">The length of the payload</param>
         * <param name="connectionString">The connection to the sender of the udp message</param>
         */
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint BACnetAPI_BACnetProcessMessage(byte[] payload, ushort payloadLength, byte[] connectionString, byte connectionStringLength);

        /// <summary>
        /// Same pinned in and out buffer behaviour as the Win32 import of this function.
        /// </summary>
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint BACnetAPI_ProcessMessageAsXML(
            byte[] in_message,
            ushort in_message_length,
            byte[] out_message,
            ushort out_message_max_length);

        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint BACnetAPI_SetBACNetNetwork(uint network);

        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint BACnetAPI_RegisterBACnetDevice(uint device_instance);
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint BACnetAPI_RegisterBACnetObject(uint device_instance, uint object_type, uint object_instnace);

        /// <summary>
        /// As in the Win32 class, each registered callback delegate must stay referenced for as
        /// long as the native side may invoke it.
        /// </summary>
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint BACnetAPI_RegisterCallbackGetPropertyReal([MarshalAs(UnmanagedType.FunctionPtr)]BacnetBaseAnyCpu.delegateCallbackGetPropertyReal callbackGetPropertyReal);

        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint BACnetAPI_RegisterCallbackGetPropertyCharString([MarshalAs(UnmanagedType.FunctionPtr)]BacnetBaseAnyCpu.delegateCallbackGetPropertyCharString callbackGetPropertyCharString);

        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort BACnetAPI_WritePropertyReal(
                        ushort network,
                        Byte[] network_address,
                        Byte network_address_length,
                        IntPtr message,
                        ushort length,
                        uint objectType,
                        uint objectInstance,
                        ushort propertyIdentifier,
                        byte priority,
                        float propertyValue);

        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort BACnetAPI_WritePropertyINT(
                        ushort network,
                        Byte[] network_address,
                        Byte network_address_length,
                        IntPtr message,
                        ushort length,
                        uint objectType,
                        uint objectInstance,
                        ushort propertyIdentifier,
                        byte priority,
                        int propertyValue);

        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort BACnetAPI_WritePropertyUINT(
                        ushort network,
                        Byte[] network_address,
                        Byte network_address_length,
                        IntPtr message,
                        ushort length,
                        uint objectType,
                        uint objectInstance,
                        ushort propertyIdentifier,
                        byte priority,
                        uint propertyValue);

        /// <summary>
        /// Marshalled as a 4-byte Win32 BOOL by default, as in the Win32 class.
        /// </summary>
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort BACnetAPI_WritePropertyBool(
                        ushort network,
                        Byte[] network_address,
                        Byte network_address_length,
                        IntPtr message,
                        ushort length,
                        uint objectType,
                        uint objectInstance,
                        ushort propertyIdentifier,
                        byte priority,
                        bool propertyValue);
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort BACnetAPI_WritePropertyEnum(
                        ushort network,
                        Byte[] network_address,
                        Byte network_address_length,
                        IntPtr message,
                        ushort length,
                        uint objectType,
                        uint objectInstance,
                        ushort propertyIdentifier,
                        byte priority,
                        uint propertyValue);

        /*! <summary>
        * Read the relevant property from the remote device
        * </summary>
        *
        * <param name="network">The network to be sent the command on</param>
        * <param name="network_address">The network address to send the command to</param>
        * <param name="network_address_length">The length of the address to send the command to</param>
        */
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ushort BACnetAPI_ReadProperty(
                        ushort network,
                        Byte[] network_address,
                        Byte network_address_length,
                        IntPtr message,
                        ushort length,
                        uint objectType,
                        uint objectInstance,
                        ushort propertyIdentifier);

        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint BACnetAPI_UpdatePropertyOption(uint device_instance, uint object_type, uint propertyIdentifer, ushort propertyOption);

        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint BACnetAPI_RegisterCallbackSetPropertyReal([MarshalAs(UnmanagedType.FunctionPtr)]BacnetBaseAnyCpu.delegateCallbackSetPropertyReal callbackSetPropertyReal);
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint BACnetAPI_RegisterCallbackSetPropertyDouble([MarshalAs(UnmanagedType.FunctionPtr)]BacnetBaseAnyCpu.delegateCallbackSetPropertyDouble callbackSetPropertyDouble);
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint BACnetAPI_RegisterCallbackSetPropertyBool([MarshalAs(UnmanagedType.FunctionPtr)]BacnetBaseAnyCpu.delegateCallbackSetPropertyBool callbackSetPropertyBool);
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint BACnetAPI_RegisterCallbackSetPropertyEnum([MarshalAs(UnmanagedType.FunctionPtr)]BacnetBaseAnyCpu.delegateCallbackSetPropertyEnum callbackSetPropertyEnum);
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint BACnetAPI_RegisterCallbackGetPropertyDouble([MarshalAs(UnmanagedType.FunctionPtr)]BacnetBaseAnyCpu.delegateCallbackGetPropertyDouble callbackGetPropertyDouble);
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint BACnetAPI_RegisterCallbackGetPropertyBool([MarshalAs(UnmanagedType.FunctionPtr)]BacnetBaseAnyCpu.delegateCallbackGetPropertyBool callbackGetPropertyBool);
        [DllImport(BACNET_API_DLL_FILENAME, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint BACnetAPI_RegisterCallbackGetPropertyEnum([MarshalAs(UnmanagedType.FunctionPtr)]BacnetBaseAnyCpu.delegateCallbackGetPropertyEnum callbackGetPropertyEnum);
    }

    /// <summary>
    /// A link to BACnet devices: ReadProperty and WriteProperty of an object's present value. The
    /// APDU (confirmed request, ComplexACK, SimpleACK, Error) is built and read here; the derived
    /// class carries it to the device (BACnet/IP: BVLC and NPDU over UDP).
    /// </summary>
    public abstract class ConnectBacnetBase
    {
        /// <summary>
        /// BACnet confirmed service choice for ReadProperty; it becomes the fourth byte of the
        /// request APDU.
        /// </summary>
        internal const byte ReadProperty = 12;
        /// <summary>
        /// BACnet confirmed service choice for WriteProperty.
        /// </summary>
        internal const byte WriteProperty = 15;
        /// <summary>
        /// BACnet property identifier of Present_Value; it is encoded as context tag 1 in both
        /// requests.
        /// </summary>
        internal const uint PresentValue = 85;

        /// <summary>
        /// Connection handling is left to the derived transport; nothing in this class calls these
        /// three members.
        /// </summary>
        public abstract void Connect();

        public abstract void Disconnect();

        public abstract bool IsConnected();

        /// <summary>
        /// Sends one confirmed request and returns the APDU that answers it. Throws TimeoutException
        /// when no answer comes.
        /// </summary>
        protected abstract byte[] SendConfirmedRequest(string ip, int udpPort, List<byte> apdu, bool trace);

        /// <summary>
        /// Reads the present value of the object and stores it on the port's connector for that
        /// object (connector 32 + index of its config item). False on an error answer.
        /// </summary>
        public bool SendReadPropertyRequest(BacnetPortMfc port, string ip, int udpPort, uint objectId, uint objectType, bool trace)
        {
            // Confirmed-request header: PDU type 0 with no segmentation flags; 0x05 sets max
            // segments to unspecified and max APDU accepted to 1476 octets; then invoke ID 0 and
            // the service choice.
            List<byte> apdu = new List<byte>() { 0x00, 0x05, 0x00, ReadProperty };
            // Context tag 0 holds the object identifier; context tag 1 holds the property
            // identifier. For example, property 85 becomes 0x19 0x55.
            EncodeObjectId(apdu, objectType, objectId);
            EncodeUnsigned(apdu, 1, true, PresentValue);
            // A TimeoutException from the transport is not caught here and passes to the caller.
            byte[] reply = SendConfirmedRequest(ip, udpPort, apdu, trace);
            // 0x30 in the high nibble is a ComplexACK; an Error, Reject or Abort reply is logged
            // by IsAnswer and the method returns false without touching the port.
            if (!IsAnswer(reply, 0x30, ip, objectId, objectType))
                return false;
            // An unsegmented ComplexACK starts with three header bytes (PDU type, invoke ID,
            // service choice), so the service data begins at offset 3.
            int pos = 3;
            // Skips the echoed object identifier, property identifier and any array index until
            // the opening tag 3 (0x3E). For example, 0C 00 00 00 05 skips five bytes and 19 55
            // skips two, then the loop stops on 3E.
            while (reply[pos] != 0x3E)
                SkipTag(reply, ref pos);
            // Steps past the opening tag so DecodeValue starts on the application-tagged value
            // itself.
            pos++;
            // For example, 44 41 20 00 00 decodes as a REAL, giving 10.0.
            double value = DecodeValue(reply, ref pos);
            // A binary object's enumerated state is mapped to a 0 or 100 scale: active (1) gives
            // 100, inactive (0) gives 0.
            if (IsBinary(objectType))
                value = value > 0 ? 100 : 0;
            // The connector is chosen by position: the first config item whose ObjectID and
            // ObjectType both match gives the index, so reordering port.Config.Items changes which
            // connector receives the value.
            int index = Array.FindIndex(port.Config.Items, item => item.ObjectID == objectId && (uint)item.ObjectType == objectType);
            port.FindConnector((byte)(BacnetPortMfc.FirstConID + index)).SetValueFromPin(value, true);
            return true;
        }

        /// <summary>
        /// Writes the present value of the object with the given priority (1..16; 0 writes
        /// without priority). Binary objects get active for values above 0.
        /// </summary>
        public bool SendWritePropertyRequest(string ip, int udpPort, uint objectId, uint objectType, byte priority, float value, bool trace)
        {
            // Same confirmed-request header as the read, with the WriteProperty service choice.
            List<byte> apdu = new List<byte>() { 0x00, 0x05, 0x00, WriteProperty };
            EncodeObjectId(apdu, objectType, objectId);
            EncodeUnsigned(apdu, 1, true, PresentValue);
            // Opening tag 3 (0x3E) and closing tag 3 (0x3F) bracket the property value, as
            // WriteProperty requires.
            apdu.Add(0x3E);
            // The float is widened to double and then encoded by object type, so a binary object
            // gets ENUMERATED, not REAL.
            EncodeValue(apdu, objectType, value);
            apdu.Add(0x3F);
            // Context tag 4 is added only for priorities 1 to 16. For example, priority 8 adds
            // 0x49 0x08, while 0 or 17 leaves the priority out.
            if (priority >= 1 && priority <= 16)
                EncodeUnsigned(apdu, 4, true, priority);
            // 0x20 in the high nibble is a SimpleACK, the only reply that counts as success for a
            // write.
            return IsAnswer(SendConfirmedRequest(ip, udpPort, apdu, trace), 0x20, ip, objectId, objectType);
        }

        /// <summary>
        /// Compares the PDU type in the high nibble of the first byte with the expected ACK type
        /// and logs every other answer before returning false.
        /// </summary>
        private static bool IsAnswer(byte[] reply, byte expected, string ip, uint objectId, uint objectType)
        {
            if ((reply[0] & 0xF0) == expected)
                return true;
            // 0x50 is an Error PDU. Its header is type, invoke ID and service choice, so the error
            // class starts at offset 3 and the error code follows it as a second
            // application-tagged ENUMERATED value.
            if ((reply[0] & 0xF0) == 0x50)
            {
                int pos = 3;
                // The string operands are evaluated left to right, so the first DecodeValue reads
                // the class and moves pos onto the code before the second call.
                LogMfc.Debug("Bacnet error from " + ip + " object " + objectType + ":" + objectId + ": class " + DecodeValue(reply, ref pos) + " code " + DecodeValue(reply, ref pos));
            }
            else
                LogMfc.Debug("Bacnet request to " + ip + " object " + objectType + ":" + objectId + " refused, PDU " + reply[0].ToString("X2"));
            return false;
        }

        /// <summary>
        /// True for the three binary object types; used on the read path to map the decoded state
        /// to the 0 or 100 scale.
        /// </summary>
        internal static bool IsBinary(uint objectType)
        {
            return objectType == (uint)BacnetObjectType.Binary_Input || objectType == (uint)BacnetObjectType.Binary_Output || objectType == (uint)BacnetObjectType.Binary_Value;
        }

        /// <summary>
        /// Builds the first octet with the tag number in the high nibble, 0x08 for context class,
        /// and the length in the low three bits. For example, tag 1 context with length 1 gives
        /// 0x19, and tag 4 application with length 4 gives 0x44.
        /// </summary>
        internal static void EncodeTag(List<byte> apdu, byte tag, bool context, uint length)
        {
            byte first = (byte)((tag << 4) | (context ? 0x08 : 0));
            // Lengths 0 to 4 fit in the low three bits; from 5 up, the low bits hold 5 and the
            // length follows in the next byte.
            if (length < 5)
                apdu.Add((byte)(first | length));
            else
                apdu.AddRange(new byte[] { (byte)(first | 5), (byte)length });
        }

        internal static void EncodeUnsigned(List<byte> apdu, byte tag, bool context, uint value)
        {
            // Turns the value into minimal big-endian bytes on a little-endian host. Leading zero
            // bytes are dropped, but index 3 is never skipped, so at least one byte remains. For
            // example, 85 gives [55], 300 gives [01 2C], and 0 gives [00].
            byte[] bytes = BitConverter.GetBytes(value).Reverse().SkipWhile((b, i) => b == 0 && i < 3).ToArray();
            EncodeTag(apdu, tag, context, (uint)bytes.Length);
            apdu.AddRange(bytes);
        }

        /// <summary>
        /// Packs the object type into the upper 10 bits and the instance into the lower 22 bits,
        /// big-endian, under context tag 0.
        /// </summary>
        internal static void EncodeObjectId(List<byte> apdu, uint objectType, uint instance)
        {
            EncodeTag(apdu, 0, true, 4);
            // For example, type 0 with instance 5 gives 0C 00 00 00 05, and type 2 with instance 1
            // gives 0C 00 80 00 01; instance bits above 22 are masked off.
            apdu.AddRange(BitConverter.GetBytes((objectType << 22) | (instance & 0x3FFFFF)).Reverse());
        }

        /// <summary>
        /// The application-tagged present value for the object type: ENUMERATED for binary, UNSIGNED
        /// for multi-state, SIGNED for integer values, else REAL.
        /// </summary>
        internal static void EncodeValue(List<byte> apdu, uint objectType, double value)
        {
            switch ((BacnetObjectType)objectType)
            {
                case BacnetObjectType.Binary_Input:
                case BacnetObjectType.Binary_Output:
                case BacnetObjectType.Binary_Value:
                    // Any value above 0 is sent as active (1), so 0.5 becomes 1 and 0 or negative
                    // becomes inactive (0).
                    EncodeUnsigned(apdu, 9, false, value > 0 ? 1u : 0u);
                    break;
                case BacnetObjectType.Multi_State_Input:
                case BacnetObjectType.Multi_State_Output:
                case BacnetObjectType.Multi_State_Value:
                    // The cast to uint drops the fraction, so 2.7 is written as state 2.
                    EncodeUnsigned(apdu, 2, false, (uint)value);
                    break;
                case BacnetObjectType.Integer_Value:
                    // SIGNED is always sent as four big-endian bytes; BACnet accepts this even
                    // where fewer bytes would do.
                    EncodeTag(apdu, 3, false, 4);
                    apdu.AddRange(BitConverter.GetBytes((int)value).Reverse());
                    break;
                default:
                    // Every other object type gets a 4-byte REAL. For example, 10.0 is sent as 44
                    // 41 20 00 00.
                    EncodeTag(apdu, 4, false, 4);
                    apdu.AddRange(BitConverter.GetBytes((float)value).Reverse());
                    break;
            }
        }

        /// <summary>
        /// Reads a tag header; returns the tag number, length in lvt (for BOOLEAN its value).
        /// </summary>
        internal static byte DecodeTag(byte[] apdu, ref int pos, out bool context, out uint lvt)
        {
            // The header byte is split into tag number, class bit and lvt; pos ends on the first
            // content byte.
            byte first = apdu[pos++];
            byte tag = (byte)(first >> 4);
            context = (first & 0x08) != 0;
            lvt = (uint)(first & 0x07);
            // Tag number 15 in the high nibble means the real tag number is in the next byte.
            if (tag == 15)
                tag = apdu[pos++];
            // An lvt of 5 means an extended length: the next byte is the length, unless it is 254
            // (a 2-byte length follows) or 255 (a 4-byte length follows).
            if (lvt == 5)
            {
                lvt = apdu[pos++];
                if (lvt == 254)
                    lvt = DecodeUnsigned(apdu, ref pos, 2);
                else if (lvt == 255)
                    lvt = DecodeUnsigned(apdu, ref pos, 4);
            }
            // Opening and closing tags come back with lvt 6 or 7 and nothing after the header has
            // been consumed.
            return tag;
        }

        internal static uint DecodeUnsigned(byte[] apdu, ref int pos, uint length)
        {
            // Reads length bytes big-endian into a uint; for example, 01 2C gives 300.
            uint value = 0;
            for (uint i = 0; i < length; i++)
                value = (value << 8) | apdu[pos++];
            return value;
        }

        internal static void SkipTag(byte[] apdu, ref int pos)
        {
            bool context;
            uint lvt;
            byte tag = DecodeTag(apdu, ref pos, out context, out lvt);
            // The lvt < 6 test keeps opening and closing tags (lvt 6 and 7) from moving pos past
            // their header. An application BOOLEAN (tag 1, not context) keeps its value in lvt and
            // has no content bytes to skip.
            if (lvt < 6 && (context || tag != 1))
                pos += (int)lvt;
        }

        /// <summary>
        /// Reads an application-tagged BOOLEAN, UNSIGNED, SIGNED, REAL, DOUBLE or ENUMERATED value.
        /// </summary>
        internal static double DecodeValue(byte[] apdu, ref int pos)
        {
            bool context;
            uint length;
            byte tag = DecodeTag(apdu, ref pos, out context, out length);
            // The content bytes are reversed into little-endian order, which both the raw sum and
            // BitConverter rely on when the host is little-endian.
            byte[] bytes = apdu.Skip(pos).Take((int)length).Reverse().ToArray();
            // An application BOOLEAN has no content bytes, so pos stays right after its header.
            pos += tag == 1 ? 0 : (int)length;
            // Assembles the bytes as an unsigned integer, with byte i worth 256 to the power i.
            // For example, 01 2C gives 300.
            long raw = bytes.Select((b, i) => (long)b << (8 * i)).Sum();
            switch (tag)
            {
                case 1:
                    // For BOOLEAN the value itself is in lvt, so 0x10 gives 0 (false) and 0x11
                    // gives 1 (true).
                    return length;
                case 2:
                case 9:
                    return raw;
                case 3:
                    // Sign-extends by shifting the top content byte into bit 63 and
                    // arithmetic-shifting back. For example, the 1-byte FF gives raw 255, shifted
                    // left 56 and right 56 gives -1.
                    return (raw << (64 - 8 * (int)length)) >> (64 - 8 * (int)length);
                case 4:
                    // A 4-byte REAL; for example, 41 20 00 00 reversed to 00 00 20 41 gives 10.0.
                    return BitConverter.ToSingle(bytes, 0);
                case 5:
                    // A DOUBLE uses the 8 reversed content bytes.
                    return BitConverter.ToDouble(bytes, 0);
                default:
                    // Other application types, such as character strings or dates, are rejected
                    // with an exception instead of being decoded.
                    throw new NotSupportedException("Bacnet application tag " + tag);
            }
        }
    }
}
