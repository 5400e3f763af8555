// Stand-in for the native BACnet stack that BacnetServer drives as BacnetTests.Bacnet (not served
// here). It keeps the device and its registered objects and answers the BACnet/IP requests handed
// to SendIncomingPacket: ReadProperty (present value, object name) and WriteProperty (present
// value) of registered objects, through the server's callbacks; the answer goes out through the
// registered send function. Getters by object type: analog -> GetDeviceValueR (float), binary ->
// DeviceValueNotification (bool), multi-state -> GetDevicesValueU (uint). Setters by value tag:
// REAL -> SetDeviceValueR, DOUBLE -> IncomingUnsigned_Long, BOOLEAN/ENUMERATED -> IncomingString,
// UNSIGNED -> SetDevicesValueU. Present values of outputs and of the object types given to
// InitControlDevice are writable. ReadPresentValue reads an object as a local application of the
// stack would.
using System;
using System.Collections.Generic;
using Lorralor.Assemble.Model.Communication.Bacnet;

namespace BacnetTests
{
    public static unsafe class Bacnet
    {
        public delegate bool SendUDPMessage(IntPtr ignore, byte* connectionString, byte connectionStringLength, byte* payload, ushort payloadSize, bool broadcast);
        public delegate bool GetDeviceValueR(uint objectType, uint objectInstance, uint propertyId, uint deviceId, float* value);
        public delegate bool GetDevicePriority(uint objectType, uint objectInstance, uint propertyId, uint deviceId, double* value);
        public delegate bool DeviceValueNotification(uint objectType, uint objectInstance, uint propertyId, uint deviceId, bool* value);
        public delegate bool GetDevicesValueU(uint objectType, uint objectInstance, uint propertyId, uint deviceId, uint* value);
        public delegate bool GetDeviceString(uint objectType, uint objectInstance, uint propertyId, uint deviceId, IntPtr value, ushort* length);
        public delegate bool SetDeviceValueR(uint objectType, uint objectInstance, uint propertyId, uint deviceId, byte priority, uint arrayIndex, float value);
        public delegate bool IncomingUnsigned_Long(uint objectType, uint objectInstance, uint propertyId, uint deviceId, byte priority, uint arrayIndex, double value);
        public delegate bool IncomingString(uint objectType, uint objectInstance, uint propertyId, uint deviceId, byte priority, uint arrayIndex, bool value);
        public delegate bool SetDevicesValueU(uint objectType, uint objectInstance, uint propertyId, uint deviceId, byte priority, uint* arrayIndex, uint value);

        private const uint SUCCESS = 1;
        private const uint ObjectName = 77;
        private static uint deviceId;
        private static ushort network;
        private static readonly HashSet<ulong> objects = new HashSet<ulong>();
        private static readonly HashSet<uint> writableTypes = new HashSet<uint>();
        private static SendUDPMessage send;
        private static GetDeviceValueR getReal;
        private static GetDevicePriority getPriority;
        private static DeviceValueNotification getBool;
        private static GetDevicesValueU getUnsigned;
        private static GetDeviceString getString;
        private static SetDeviceValueR setReal;
        private static IncomingUnsigned_Long setDouble;
        private static IncomingString setBool;
        private static SetDevicesValueU setUnsigned;

        public static string SdkVersion() { return "stand-in"; }
        public static string BacnetLibraryVersion() { return "stand-in"; }
        public static bool DataTable_Enable() { return true; }
        public static bool DataTable_ObjectPointerTable_Enable() { return true; }

        public static uint SetNetworkNumber(ushort number) { network = number; return SUCCESS; }

        public static uint SetDeviceID(uint id)
        {
            lock (objects)
            {
                deviceId = id;
                objects.Clear();
                writableTypes.Clear();
            }
            return SUCCESS;
        }

        public static uint InitBacnetObject(uint device, uint objectType, uint instance)
        {
            lock (objects)
                return device == deviceId && objects.Add(((ulong)objectType << 32) | instance) ? SUCCESS : 0;
        }

        /// <summary>Makes the property (present value) of all objects of this type writable.</summary>
        public static uint InitControlDevice(uint device, uint objectType, uint propertyId, uint priorities)
        {
            lock (objects)
                return device == deviceId && writableTypes.Add(objectType) ? SUCCESS : 0;
        }

        public static uint SetSendPacketFunction(SendUDPMessage f) { send = f; return SUCCESS; }
        public static uint GetAnalogValuePresentValueR(GetDeviceValueR f) { getReal = f; return SUCCESS; }
        public static uint OnSetAnalogValuePresentPriorityValueR(GetDevicePriority f) { getPriority = f; return SUCCESS; }
        public static uint OnObjectPropertyValue(DeviceValueNotification f) { getBool = f; return SUCCESS; }
        public static uint OnGetDevicesValueU(GetDevicesValueU f) { getUnsigned = f; return SUCCESS; }
        public static uint OnDeviceObjectName(GetDeviceString f) { getString = f; return SUCCESS; }
        public static uint SetAnalogValuePresentValueR(SetDeviceValueR f) { setReal = f; return SUCCESS; }
        public static uint OnIncomingUnsigned_Long(IncomingUnsigned_Long f) { setDouble = f; return SUCCESS; }
        public static uint OnIncomingString(IncomingString f) { setBool = f; return SUCCESS; }
        public static uint OnSetDevicesValueU(SetDevicesValueU f) { setUnsigned = f; return SUCCESS; }

        /// <summary>
        /// Handles one BACnet/IP message (BVLC, NPDU without routing, confirmed request) from the
        /// sender in connection (IPv4 address, port little-endian) and sends the answer back.
        /// </summary>
        public static uint SendIncomingPacket(byte[] message, ushort length, byte[] connection, byte connectionLength)
        {
            int pos = 6;
            if (length < 10 || message[0] != 0x81 || (message[5] & 0x28) != 0 || (message[pos] & 0xF0) != 0x00)
                return 0;
            byte invokeId = message[pos + 2], service = message[pos + 3];
            pos += 4;
            bool context;
            uint lvt;
            ConnectBacnetBase.DecodeTag(message, ref pos, out context, out lvt);
            uint objectId = ConnectBacnetBase.DecodeUnsigned(message, ref pos, lvt);
            uint objectType = objectId >> 22, instance = objectId & 0x3FFFFF;
            ConnectBacnetBase.DecodeTag(message, ref pos, out context, out lvt);
            uint propertyId = ConnectBacnetBase.DecodeUnsigned(message, ref pos, lvt);
            uint arrayIndex = uint.MaxValue;
            if (pos < length && (message[pos] == 0x29 || message[pos] == 0x2A))
            {
                ConnectBacnetBase.DecodeTag(message, ref pos, out context, out lvt);
                arrayIndex = ConnectBacnetBase.DecodeUnsigned(message, ref pos, lvt);
            }

            List<byte> answer;
            bool known;
            lock (objects)
                known = objects.Contains(((ulong)objectType << 32) | instance);
            if (!known)
                answer = Error(invokeId, service, 1, 31); // object: unknown-object
            else if (service == ConnectBacnetBase.ReadProperty)
                answer = Read(invokeId, objectType, instance, propertyId);
            else if (service == ConnectBacnetBase.WriteProperty)
                answer = Write(message, pos, invokeId, objectType, instance, propertyId, arrayIndex);
            else
                answer = new List<byte>() { 0x60, invokeId, 9 }; // reject: unrecognized-service

            byte[] frame = new byte[6 + answer.Count];
            frame[0] = 0x81;
            frame[1] = 0x0A;
            frame[2] = (byte)(frame.Length >> 8);
            frame[3] = (byte)frame.Length;
            frame[4] = 0x01;
            answer.CopyTo(frame, 6);
            fixed (byte* c = connection)
            fixed (byte* p = frame)
                return send(IntPtr.Zero, c, connectionLength, p, (ushort)frame.Length, false) ? SUCCESS : 0;
        }

        private static List<byte> Read(byte invokeId, uint objectType, uint instance, uint propertyId)
        {
            List<byte> value = new List<byte>();
            if (propertyId == ObjectName)
            {
                byte* text = stackalloc byte[256];
                ushort textLength = 255;
                if (!getString(objectType, instance, propertyId, deviceId, (IntPtr)text, &textLength))
                    return Error(invokeId, ConnectBacnetBase.ReadProperty, 2, 32);
                ConnectBacnetBase.EncodeTag(value, 7, false, (uint)textLength + 1);
                value.Add(0); // UTF-8
                value.AddRange(new ReadOnlySpan<byte>(text, textLength).ToArray());
            }
            else if (propertyId != ConnectBacnetBase.PresentValue)
                return Error(invokeId, ConnectBacnetBase.ReadProperty, 2, 32); // property: unknown-property
            else
            {
                double present;
                if (!GetPresentValue(objectType, instance, out present))
                    return Error(invokeId, ConnectBacnetBase.ReadProperty, 2, 0);
                ConnectBacnetBase.EncodeValue(value, objectType, present);
            }
            List<byte> ack = new List<byte>() { 0x30, invokeId, ConnectBacnetBase.ReadProperty };
            ConnectBacnetBase.EncodeObjectId(ack, objectType, instance);
            ConnectBacnetBase.EncodeUnsigned(ack, 1, true, propertyId);
            ack.Add(0x3E);
            ack.AddRange(value);
            ack.Add(0x3F);
            return ack;
        }

        /// <summary>
        /// The present value of a registered object of the device, as the application gives it
        /// (binary 0/1); null for an unknown object or when the application has none.
        /// </summary>
        public static double? ReadPresentValue(uint objectType, uint instance)
        {
            double value;
            lock (objects)
                if (!objects.Contains(((ulong)objectType << 32) | instance))
                    return null;
            return GetPresentValue(objectType, instance, out value) ? value : null;
        }

        private static bool GetPresentValue(uint objectType, uint instance, out double value)
        {
            bool done;
            if (ConnectBacnetBase.IsBinary(objectType))
            {
                bool b;
                done = getBool(objectType, instance, ConnectBacnetBase.PresentValue, deviceId, &b);
                value = b ? 1 : 0;
            }
            else if (objectType == (uint)BacnetObjectType.Multi_State_Input || objectType == (uint)BacnetObjectType.Multi_State_Output || objectType == (uint)BacnetObjectType.Multi_State_Value)
            {
                uint u;
                done = getUnsigned(objectType, instance, ConnectBacnetBase.PresentValue, deviceId, &u);
                value = u;
            }
            else
            {
                float f;
                done = getReal(objectType, instance, ConnectBacnetBase.PresentValue, deviceId, &f);
                value = f;
            }
            return done;
        }

        private static List<byte> Write(byte[] message, int pos, byte invokeId, uint objectType, uint instance, uint propertyId, uint arrayIndex)
        {
            bool writable;
            lock (objects)
                writable = writableTypes.Contains(objectType) || objectType == (uint)BacnetObjectType.Analog_Output
                    || objectType == (uint)BacnetObjectType.Binary_Output || objectType == (uint)BacnetObjectType.Multi_State_Output;
            if (propertyId != ConnectBacnetBase.PresentValue || !writable || message[pos] != 0x3E)
                return Error(invokeId, ConnectBacnetBase.WriteProperty, 2, 40); // property: write-access-denied
            pos++;
            byte tag = (byte)(message[pos] >> 4);
            double value = ConnectBacnetBase.DecodeValue(message, ref pos);
            pos++;
            byte priority = 16;
            if (pos < message.Length && message[pos] == 0x49)
                priority = message[pos + 1];
            bool done;
            switch (tag)
            {
                case 4:
                    done = setReal(objectType, instance, propertyId, deviceId, priority, arrayIndex, (float)value);
                    break;
                case 5:
                    done = setDouble(objectType, instance, propertyId, deviceId, priority, arrayIndex, value);
                    break;
                case 1:
                case 9:
                    done = setBool(objectType, instance, propertyId, deviceId, priority, arrayIndex, value > 0);
                    break;
                default:
                    done = setUnsigned(objectType, instance, propertyId, deviceId, priority, &arrayIndex, (uint)value);
                    break;
            }
            return done ? new List<byte>() { 0x20, invokeId, ConnectBacnetBase.WriteProperty } : Error(invokeId, ConnectBacnetBase.WriteProperty, 2, 40);
        }

        private static List<byte> Error(byte invokeId, byte service, uint errorClass, uint errorCode)
        {
            List<byte> error = new List<byte>() { 0x50, invokeId, service };
            ConnectBacnetBase.EncodeUnsigned(error, 9, false, errorClass);
            ConnectBacnetBase.EncodeUnsigned(error, 9, false, errorCode);
            return error;
        }
    }
}
