/*
 * Holds a schema's virtual port connections and a list of interface configurations, each with its
 * modules. GetModulSettings finds an interface by ID and then a module by address, and returns
 * that module's settings dictionary, or null when nothing matches. Serialize writes a version
 * byte, the virtual connections, an interface count and each interface. DeSerialize accepts only
 * version 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Connect
{
	public class SchemaConfiguration : ISerializeMfc
	{
		private VirtualPortConnectionList virtualConnections;

		private List<InterfaceConfiguration> interfaces;

		private byte version = 1;

		public VirtualPortConnectionList VirtualConnections
		{
			get
			{
				return this.virtualConnections;
			}
		}

		public List<InterfaceConfiguration> Interfaces
		{
			get
			{
				return this.interfaces;
			}
		}

		public SchemaConfiguration()
		{
			this.virtualConnections = new VirtualPortConnectionList();
			this.interfaces = new List<InterfaceConfiguration>();
		}

		public Dictionary<byte, object> GetModulSettings(ushort interfaceID, ulong modulAddress)
		{
			using (List<InterfaceConfiguration>.Enumerator enumerator = this.Interfaces.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					InterfaceConfiguration current = enumerator.Current;
					// If several interfaces share an ID, the search carries on into later ones
					// whenever the earlier ones have no matching module.
					if (current.ID == interfaceID)
					{
						using (List<ModulConfiguration>.Enumerator enumerator2 = current.Modules.GetEnumerator())
						{
							while (enumerator2.MoveNext())
							{
								ModulConfiguration current2 = enumerator2.Current;
								if (current2.Address == modulAddress)
								{
									return current2.Settings;
								}
							}
						}
					}
				}
			}
			return null;
		}

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(this.version);
			serializer.Serialize(stream, this.VirtualConnections);
			int count = this.Interfaces.Count;
			serializer.SerializeCount(stream, (uint)count);
			foreach (InterfaceConfiguration current in this.Interfaces)
			{
				serializer.Serialize(stream, current);
			}
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			byte b = (byte)stream.ReadByte();
			if (b != 1)
			{
				throw new NotSupportedException("SchemaConfiguration - Version: " + b.ToString());
			}
			serializer.DeSerialize(stream, this.VirtualConnections);
			uint num = serializer.DeSerializeCount(stream);
			// Read interfaces are appended, so deserializing into a populated object keeps the
			// interfaces already in the list.
			for (long i = 0; i < num; i++)
			{
				InterfaceConfiguration interfaceConfiguration = new InterfaceConfiguration();
				serializer.DeSerialize(stream, interfaceConfiguration);
				this.Interfaces.Add(interfaceConfiguration);
			}
		}
	}
}
