using System;
using System.Collections.Generic;
using System.IO;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Modules
{
	/// <summary>
	/// A device module at an address of a communication interface (ConnectionObject) with its
	/// hardware ports; ComPort is the interface's driver once the schema started.
	/// </summary>
	public class AnyModulMfc : ISerializeMfc
	{
		private byte version = 1;

		public ulong Address;
		public int ModulType;
		public ModulSettings Options;
		public ushort PinCount;
		public string Custom1 = string.Empty;
		public Dictionary<CustomSettingsType, object> Settings = new Dictionary<CustomSettingsType, object>();
		public PortBaseMfcList PortListMfc = new PortBaseMfcList();
		public CommunicationInterface ConnectionObject;
		public IComPortMfc ComPort;

		public AnyModulMfc()
		{
		}

		public AnyModulMfc(CommunicationInterface connectionObject, ulong address, int modulType)
		{
			ConnectionObject = connectionObject;
			Address = address;
			ModulType = modulType;
		}

		/// <summary>
		/// Key of the module in SchemaMfc.ModulesMfc: interface ID and address.
		/// </summary>
		public static string GetKey(ushort interfaceID, ulong address)
		{
			return interfaceID.ToString() + ":" + address.ToString();
		}

		/// <summary>
		/// The module's parameter string for the PLC's I/O configuration.
		/// </summary>
		public string PortString(bool trace)
		{
			return Communication.Phoenix.ModuleConfiguration.GetConfigParameter(this, trace);
		}

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(version);
			stream.Write(serializer.SerializeUshort(ConnectionObject == null ? (ushort)0 : ConnectionObject.ID));
			stream.Write(serializer.SerializeUlong(Address));
			stream.Write(serializer.SerializeInt(ModulType));
			stream.Write(serializer.SerializeUint((uint)Options));
			stream.Write(serializer.SerializeUshort(PinCount));
			serializer.SerializeCount(stream, (uint)Settings.Count);
			foreach (KeyValuePair<CustomSettingsType, object> setting in Settings)
			{
				stream.WriteByte((byte)setting.Key);
				stream.Write(serializer.SerializeString(Convert.ToString(setting.Value, System.Globalization.CultureInfo.InvariantCulture)));
			}
		}

		/// <summary>
		/// Reads the module; the interface ID it names is kept in InterfaceID until the schema
		/// binds the module to its interface.
		/// </summary>
		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			byte b = (byte)stream.ReadByte();
			if (b != 1)
			{
				throw new NotSupportedException("AnyModulMfc - Version: " + b.ToString());
			}
			InterfaceID = serializer.DeSerializeUshort(stream);
			Address = serializer.DeSerializeUlong(stream);
			ModulType = serializer.DeSerializeInt(stream);
			Options = (ModulSettings)serializer.DeSerializeUint(stream);
			PinCount = serializer.DeSerializeUshort(stream);
			uint count = serializer.DeSerializeCount(stream);
			for (uint i = 0; i < count; i++)
			{
				CustomSettingsType key = (CustomSettingsType)(byte)stream.ReadByte();
				Settings[key] = serializer.DeSerializeString(stream);
			}
		}

		public ushort InterfaceID;
	}
}
