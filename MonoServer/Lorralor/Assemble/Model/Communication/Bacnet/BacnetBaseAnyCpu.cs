/*
 * Wraps each entry point of the native BACnet stack in a static method that takes one shared lock
 * and then forwards to ConnectBacnetBasex64 or ConnectBacnetBasex86, chosen on every call by
 * Environment.Is64BitProcess. The delegate types describe the cdecl callbacks that native code
 * calls back into: one that sends outgoing UDP packets, and get and set handlers for real, double,
 * bool, enum and character-string property values. The registration wrappers pass those delegates
 * to the native side as function pointers. The remaining wrappers report the library version, set
 * the network, register devices and objects, feed in received packets, and issue property reads
 * and writes. Because every wrapper shares the same lock, calls from different threads into the
 * library run one at a time.
 */
using System;
using System.Runtime.InteropServices;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.Bacnet
{
    internal static class BacnetBaseAnyCpu
	{
		/// <summary>
		/// One process-wide lock taken by every wrapper and by the file-name property, so native
		/// calls from different threads never overlap; the string names the lock for
		/// TraceLockObject.
		/// </summary>
		private static TraceLockObject _staticLock = new TraceLockObject("StaticBacnetLockObject");

		/// <summary>
		/// Hook the native stack calls to send a packet. The destination comes as a connection
		/// string whose byte-sized length caps it at 255 bytes, the payload as a buffer of at most
		/// 65535 bytes (ushort size), plus a broadcast flag; the bool result goes back to the
		/// native caller.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public unsafe delegate bool delegateSendMessage(IntPtr ingore, byte* connectionString, byte connectionStringLength, byte* payload, ushort iPayloadSize, bool broadcast);

		/// <summary>
		/// Read handler for a float property, identified by object type, instance, property and
		/// device; the handler supplies the value by writing through the float pointer.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public unsafe delegate bool delegateCallbackGetPropertyReal(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, float* value);

		/// <summary>
		/// Write handler for a float property: the new value, the write priority and errorCode all
		/// arrive by value, so this signature gives no path for reporting an error code back.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate bool delegateCallbackSetPropertyReal(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, Byte priority, UInt32 errorCode, float value);

		/// <summary>
		/// String read handler: the text buffer arrives as a raw address and its length as a UInt16
		/// pointer, so both are exchanged through unmanaged memory rather than as a managed string.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public unsafe delegate bool delegateCallbackGetPropertyCharString(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, IntPtr value, UInt16* length);

		/// <summary>
		/// Same shape as the float read handler, but it returns a 64-bit double through the
		/// pointer.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public unsafe delegate bool delegateCallbackGetPropertyDouble(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, double* value);

		/// <summary>
		/// Write handler for a boolean property, with the same by-value priority and errorCode as
		/// the float write.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate bool delegateCallbackSetPropertyBool(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, Byte priority, UInt32 errorCode, Boolean value);

		/// <summary>
		/// Read handler that writes a bool through the pointer.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public unsafe delegate bool delegateCallbackGetPropertyBool(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, bool* value);

		/// <summary>
		/// Write handler for a double property, shaped like the float write.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate bool delegateCallbackSetPropertyDouble(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, Byte priority, UInt32 errorCode, Double value);

		/// <summary>
		/// Returns the native library file name that matches the process bitness, using the same
		/// Environment.Is64BitProcess test the wrappers use: the x64 name in a 64-bit process, the
		/// Win32 name otherwise.
		/// </summary>
		internal static string BACNET_API_DLL_FILENAME
		{
			get
			{
				// Enter sits before try, so the finally block's Exit runs only once the lock is
				// actually held; every wrapper below follows this pattern.
				MonitorExt.Enter(_staticLock);
				try
				{
					if (Environment.Is64BitProcess)
						return "CASBACnetAPIDLL_x64_Release.dll";
					else
						return "CASBACnetAPIDLL_Win32_Release.dll";
				}
				finally
				{
					MonitorExt.Exit(_staticLock);
				}
			}
		}

		/// <summary>
		/// Read handler for an enumerated property, passed back as a UInt32 through the pointer.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public unsafe delegate bool delegateCallbackGetPropertyEnum(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, UInt32* value);

		/// <summary>
		/// Unlike the other write handlers, errorCode here is a pointer, so the handler can write
		/// an error code back to the native caller.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public unsafe delegate bool delegateCallbackSetPropertyEnum(UInt32 objectType, UInt32 objectInstance, UInt32 propertyIdentifer, UInt32 deviceIdentifier, Byte priority, UInt32* errorCode, UInt32 value);

		/// <summary>
		/// Returns the loaded library's major version; the minor and build calls below complete the
		/// version triple.
		/// </summary>
		internal static UInt32 BACnetAPI_GetAPIMajorVersion()
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_GetAPIMajorVersion();
				else
					return ConnectBacnetBasex86.BACnetAPI_GetAPIMajorVersion();
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}

		/// <summary>
		/// Minor part of the version triple.
		/// </summary>
		internal static UInt32 BACnetAPI_GetAPIMinorVersion()
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_GetAPIMinorVersion();
				else
					return ConnectBacnetBasex86.BACnetAPI_GetAPIMinorVersion();
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}

		/// <summary>
		/// Build part of the version triple.
		/// </summary>
		internal static UInt32 BACnetAPI_GetAPIBuildVersion()
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_GetAPIBuildVersion();
				else
					return ConnectBacnetBasex86.BACnetAPI_GetAPIBuildVersion();
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}

		/// <summary>
		/// Gives the send delegate to the native stack as a function pointer. The marshaled pointer
		/// does not keep the delegate from being garbage collected, so the caller must hold its own
		/// reference as long as the native side may call it.
		/// </summary>
		internal static UInt32 BACnetAPI_RegisterSendUDPMessage([MarshalAs(UnmanagedType.FunctionPtr)] delegateSendMessage sendMessage)
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_RegisterSendUDPMessage(sendMessage);
				else
					return ConnectBacnetBasex86.BACnetAPI_RegisterSendUDPMessage(sendMessage);
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}

		/// <summary>
		/// Feeds one received packet to the native stack together with the sender's connection
		/// string. The lengths are passed separately from the arrays and are not checked here, so
		/// each must be no greater than its array's length; the byte length caps the string at 255
		/// bytes.
		/// </summary>
		internal static UInt32 BACnetAPI_BACnetProcessMessage(byte[] payload, ushort payloadLength, byte[] connectionString, byte connectionStringLength)
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_BACnetProcessMessage(payload, payloadLength, connectionString, connectionStringLength);
				else
					return ConnectBacnetBasex86.BACnetAPI_BACnetProcessMessage(payload, payloadLength, connectionString, connectionStringLength);
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}


		/// <summary>
		/// Passes an incoming message and a caller-allocated out_message buffer;
		/// out_message_max_length tells the native side how many bytes it may write, so the array
		/// must be at least that long. Both lengths are limited to 65535 by ushort.
		/// </summary>
		internal static UInt32 BACnetAPI_ProcessMessageAsXML(byte[] in_message, ushort in_message_length, byte[] out_message, ushort out_message_max_length)
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_ProcessMessageAsXML(in_message, in_message_length, out_message, out_message_max_length);
				else
					return ConnectBacnetBasex86.BACnetAPI_ProcessMessageAsXML(in_message, in_message_length, out_message, out_message_max_length);
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}

		/// <summary>
		/// Passes the BACnet network number to the native stack as a 32-bit value, although the
		/// read and write wrappers take a 16-bit network.
		/// </summary>
		internal static UInt32 BACnetAPI_SetBACNetNetwork(UInt32 network)
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_SetBACNetNetwork(network);
				else
					return ConnectBacnetBasex86.BACnetAPI_SetBACNetNetwork(network);
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}

		/// <summary>
		/// Registers a device instance with the native stack; objects are registered against that
		/// instance in the next call.
		/// </summary>
		internal static UInt32 BACnetAPI_RegisterBACnetDevice(UInt32 device_instance)
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_RegisterBACnetDevice(device_instance);
				else
					return ConnectBacnetBasex86.BACnetAPI_RegisterBACnetDevice(device_instance);
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}

		/// <summary>
		/// Adds one object, given by type and instance, to the device identified by
		/// device_instance.
		/// </summary>
		internal static UInt32 BACnetAPI_RegisterBACnetObject(UInt32 device_instance, UInt32 object_type, UInt32 object_instnace)
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_RegisterBACnetObject(device_instance, object_type, object_instnace);
				else
					return ConnectBacnetBasex86.BACnetAPI_RegisterBACnetObject(device_instance, object_type, object_instnace);
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}

		/// <summary>
		/// Registers the float read handler. The same lifetime rule as for the send delegate
		/// applies: keep a managed reference alive.
		/// </summary>
		internal static UInt32 BACnetAPI_RegisterCallbackGetPropertyReal([MarshalAs(UnmanagedType.FunctionPtr)] delegateCallbackGetPropertyReal callbackGetPropertyReal)
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_RegisterCallbackGetPropertyReal(callbackGetPropertyReal);
				else
					return ConnectBacnetBasex86.BACnetAPI_RegisterCallbackGetPropertyReal(callbackGetPropertyReal);
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}

		/// <summary>
		/// Registers the string read handler; keep the delegate referenced while the native side
		/// may call it.
		/// </summary>
		internal static UInt32 BACnetAPI_RegisterCallbackGetPropertyCharString([MarshalAs(UnmanagedType.FunctionPtr)] delegateCallbackGetPropertyCharString callbackGetPropertyCharString)
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_RegisterCallbackGetPropertyCharString(callbackGetPropertyCharString);
				else
					return ConnectBacnetBasex86.BACnetAPI_RegisterCallbackGetPropertyCharString(callbackGetPropertyCharString);
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}

		/// <summary>
		/// Issues a float write to a remote object. network_address and its byte length (at most
		/// 255) give the destination, and message with length describes a caller-owned unmanaged
		/// buffer that must stay valid during the call. propertyIdentifier is 16 bits here, whereas
		/// the callbacks use 32.
		/// </summary>
		internal static UInt16 BACnetAPI_WritePropertyReal(UInt16 network, byte[] network_address, byte network_address_length, IntPtr message, UInt16 length, UInt32 objectType, UInt32 objectInstance, UInt16 propertyIdentifier, Byte priority, float propertyValue)
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_WritePropertyReal(network, network_address, network_address_length, message, length, objectType, objectInstance, propertyIdentifier, priority, propertyValue);
				else
					return ConnectBacnetBasex86.BACnetAPI_WritePropertyReal(network, network_address, network_address_length, message, length, objectType, objectInstance, propertyIdentifier, priority, propertyValue);
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}

		/// <summary>
		/// Same parameters as the float write, carrying a signed 32-bit value.
		/// </summary>
		internal static UInt16 BACnetAPI_WritePropertyINT(UInt16 network, byte[] network_address, byte network_address_length, IntPtr message, UInt16 length, UInt32 objectType, UInt32 objectInstance, UInt16 propertyIdentifier, Byte priority, Int32 propertyValue)
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_WritePropertyINT(network, network_address, network_address_length, message, length, objectType, objectInstance, propertyIdentifier, priority, propertyValue);
				else
					return ConnectBacnetBasex86.BACnetAPI_WritePropertyINT(network, network_address, network_address_length, message, length, objectType, objectInstance, propertyIdentifier, priority, propertyValue);
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}

		/// <summary>
		/// Same parameters as the float write, carrying an unsigned 32-bit value.
		/// </summary>
		internal static UInt16 BACnetAPI_WritePropertyUINT(UInt16 network, byte[] network_address, byte network_address_length, IntPtr message, UInt16 length, UInt32 objectType, UInt32 objectInstance, UInt16 propertyIdentifier, Byte priority, UInt32 propertyValue)
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_WritePropertyUINT(network, network_address, network_address_length, message, length, objectType, objectInstance, propertyIdentifier, priority, propertyValue);
				else
					return ConnectBacnetBasex86.BACnetAPI_WritePropertyUINT(network, network_address, network_address_length, message, length, objectType, objectInstance, propertyIdentifier, priority, propertyValue);
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}

		/// <summary>
		/// Same parameters as the float write, carrying a boolean value.
		/// </summary>
		internal static UInt16 BACnetAPI_WritePropertyBool(UInt16 network, byte[] network_address, byte network_address_length, IntPtr message, UInt16 length, UInt32 objectType, UInt32 objectInstance, UInt16 propertyIdentifier, Byte priority, Boolean propertyValue)
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_WritePropertyBool(network, network_address, network_address_length, message, length, objectType, objectInstance, propertyIdentifier, priority, propertyValue);
				else
					return ConnectBacnetBasex86.BACnetAPI_WritePropertyBool(network, network_address, network_address_length, message, length, objectType, objectInstance, propertyIdentifier, priority, propertyValue);
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}

		/// <summary>
		/// Same parameters as the float write, carrying an enumerated value as UInt32.
		/// </summary>
		internal static UInt16 BACnetAPI_WritePropertyEnum(UInt16 network, byte[] network_address, byte network_address_length, IntPtr message, UInt16 length, UInt32 objectType, UInt32 objectInstance, UInt16 propertyIdentifier, Byte priority, UInt32 propertyValue)
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_WritePropertyEnum(network, network_address, network_address_length, message, length, objectType, objectInstance, propertyIdentifier, priority, propertyValue);
				else
					return ConnectBacnetBasex86.BACnetAPI_WritePropertyEnum(network, network_address, network_address_length, message, length, objectType, objectInstance, propertyIdentifier, priority, propertyValue);
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}


		/// <summary>
		/// Read request counterpart to the writes: same addressing and buffer parameters, without a
		/// priority or value.
		/// </summary>
		internal static UInt16 BACnetAPI_ReadProperty(UInt16 network, byte[] network_address, byte network_address_length, IntPtr message, UInt16 length, UInt32 objectType, UInt32 objectInstance, UInt16 propertyIdentifier)
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_ReadProperty(network, network_address, network_address_length, message, length, objectType, objectInstance, propertyIdentifier);
				else
					return ConnectBacnetBasex86.BACnetAPI_ReadProperty(network, network_address, network_address_length, message, length, objectType, objectInstance, propertyIdentifier);
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}

		/// <summary>
		/// Sets a 16-bit option keyed by device, object type and property only; unlike object
		/// registration, no object instance is passed.
		/// </summary>
		internal static UInt32 BACnetAPI_UpdatePropertyOption(UInt32 device_instance, UInt32 object_type, UInt32 propertyIdentifer, UInt16 propertyOption)
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_UpdatePropertyOption(device_instance, object_type, propertyIdentifer, propertyOption);
				else
					return ConnectBacnetBasex86.BACnetAPI_UpdatePropertyOption(device_instance, object_type, propertyIdentifer, propertyOption);
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}

		/// <summary>
		/// Registers the float write handler; keep the delegate referenced while it may be called.
		/// </summary>
		internal static UInt32 BACnetAPI_RegisterCallbackSetPropertyReal([MarshalAs(UnmanagedType.FunctionPtr)] delegateCallbackSetPropertyReal callbackSetPropertyReal)
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_RegisterCallbackSetPropertyReal(callbackSetPropertyReal);
				else
					return ConnectBacnetBasex86.BACnetAPI_RegisterCallbackSetPropertyReal(callbackSetPropertyReal);
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}


		/// <summary>
		/// Registers the double write handler under the same lifetime rule.
		/// </summary>
		internal static UInt32 BACnetAPI_RegisterCallbackSetPropertyDouble([MarshalAs(UnmanagedType.FunctionPtr)] delegateCallbackSetPropertyDouble callbackSetPropertyDouble)
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_RegisterCallbackSetPropertyDouble(callbackSetPropertyDouble);
				else
					return ConnectBacnetBasex86.BACnetAPI_RegisterCallbackSetPropertyDouble(callbackSetPropertyDouble);
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}

		/// <summary>
		/// Registers the boolean write handler under the same lifetime rule.
		/// </summary>
		internal static UInt32 BACnetAPI_RegisterCallbackSetPropertyBool([MarshalAs(UnmanagedType.FunctionPtr)] delegateCallbackSetPropertyBool callbackSetPropertyBool)
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_RegisterCallbackSetPropertyBool(callbackSetPropertyBool);
				else
					return ConnectBacnetBasex86.BACnetAPI_RegisterCallbackSetPropertyBool(callbackSetPropertyBool);
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}

		/// <summary>
		/// Registers the enum write handler, the one whose errorCode is a pointer.
		/// </summary>
		internal static UInt32 BACnetAPI_RegisterCallbackSetPropertyEnum([MarshalAs(UnmanagedType.FunctionPtr)] delegateCallbackSetPropertyEnum callbackSetPropertyEnum)
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_RegisterCallbackSetPropertyEnum(callbackSetPropertyEnum);
				else
					return ConnectBacnetBasex86.BACnetAPI_RegisterCallbackSetPropertyEnum(callbackSetPropertyEnum);
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}

		/// <summary>
		/// Registers the double read handler; keep the delegate referenced.
		/// </summary>
		internal static UInt32 BACnetAPI_RegisterCallbackGetPropertyDouble([MarshalAs(UnmanagedType.FunctionPtr)] delegateCallbackGetPropertyDouble callbackGetPropertyDouble)
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_RegisterCallbackGetPropertyDouble(callbackGetPropertyDouble);
				else
					return ConnectBacnetBasex86.BACnetAPI_RegisterCallbackGetPropertyDouble(callbackGetPropertyDouble);
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}

		/// <summary>
		/// Registers the boolean read handler; keep the delegate referenced.
		/// </summary>
		internal static UInt32 BACnetAPI_RegisterCallbackGetPropertyBool([MarshalAs(UnmanagedType.FunctionPtr)] delegateCallbackGetPropertyBool callbackGetPropertyBool)
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_RegisterCallbackGetPropertyBool(callbackGetPropertyBool);
				else
					return ConnectBacnetBasex86.BACnetAPI_RegisterCallbackGetPropertyBool(callbackGetPropertyBool);
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}

		/// <summary>
		/// Registers the enum read handler; keep the delegate referenced.
		/// </summary>
		internal static UInt32 BACnetAPI_RegisterCallbackGetPropertyEnum([MarshalAs(UnmanagedType.FunctionPtr)] delegateCallbackGetPropertyEnum callbackGetPropertyEnum)
		{
			MonitorExt.Enter(_staticLock);
			try
			{
				if (Environment.Is64BitProcess)
					return ConnectBacnetBasex64.BACnetAPI_RegisterCallbackGetPropertyEnum(callbackGetPropertyEnum);
				else
					return ConnectBacnetBasex86.BACnetAPI_RegisterCallbackGetPropertyEnum(callbackGetPropertyEnum);
			}
			finally
			{
				MonitorExt.Exit(_staticLock);
			}
		}
	}
}
