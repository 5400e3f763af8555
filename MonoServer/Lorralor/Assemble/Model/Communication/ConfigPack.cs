using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication
{
	/// <summary>
	/// Configuration items (parameter values, limits, trace switches, ...) and the schema
	/// configuration. The schema's FlashConfigPack keeps one item per property; it is what is
	/// saved to flash and loaded back after a restart.
	/// </summary>
	public class ConfigPack : BasePack, ISerializeMfc
	{
		private byte version = 1;

		public SchemaConfiguration SchemaConfiguration = new SchemaConfiguration();

		/// <summary>
		/// Time of the last change of the items (DateTime ticks).
		/// </summary>
		public long LastModifiedTicks;

		public ConfigPack()
		{
			ItemArray = CreateItemArray(MinFreeSizeLimit);
		}

		public ConfigPack(string fbGuid, string controlSystemGuid)
			: base(fbGuid, controlSystemGuid)
		{
			ItemArray = CreateItemArray(MinFreeSizeLimit);
		}

		protected override BaseItem[] CreateItemArray(int iSize)
		{
			return new ConfigItem[iSize];
		}

		public static ConfigPack Create(SerializeMfc serializer, Stream stream)
		{
			ConfigPack pack = new ConfigPack();
			pack.DeSerialize(serializer, stream);
			return pack;
		}

		/// <summary>
		/// Adds the item or replaces the item of the same property; a new or changed value moves
		/// LastModifiedTicks.
		/// </summary>
		public void Enqueue(ConfigItem item, long ticks)
		{
			if (Add(item, ticks))
			{
				LastModifiedTicks = DateTime.Now.Ticks;
			}
		}

		/// <summary>
		/// As Enqueue, but leaves LastModifiedTicks (items loaded from flash).
		/// </summary>
		public void EnqueueQuick(ConfigItem item, long ticks)
		{
			Add(item, ticks);
		}

		private bool Add(ConfigItem item, long ticks)
		{
			MonitorExt.Enter(this);
			try
			{
				for (int i = _iPeek; i < _iTail; i++)
				{
					ConfigItem old = (ConfigItem)ItemArray[i];
					if (old.IsSameProperty(item.FBGuid, item.FBAddress, item.ConnectorID, item.ConnectionID, item.Property, item.Modus))
					{
						bool changed = !((ReadOnlySpan<byte>)(old.Value ?? new byte[0])).SequenceEqual(item.Value ?? new byte[0]);
						SetInternalItemValues(item, ticks);
						ItemArray[i] = item;
						return changed;
					}
				}
				Resize(1);
				SetInternalItemValues(item, ticks);
				ItemArray[_iTail] = item;
				_iTail++;
				_iCount++;
				return true;
			}
			finally
			{
				MonitorExt.Exit(this);
			}
		}

		public ConfigItem Dequeue()
		{
			MonitorExt.Enter(this);
			try
			{
				return (ConfigItem)DequeueIntern(true);
			}
			finally
			{
				MonitorExt.Exit(this);
			}
		}

		/// <summary>
		/// Layout: version byte, the pack header, each item, then the schema configuration.
		/// </summary>
		public new void Serialize(SerializeMfc serializer, Stream stream)
		{
			MonitorExt.Enter(this);
			try
			{
				stream.WriteByte(version);
				base.Serialize(serializer, stream);
				for (int i = _iPeek; i < _iTail; i++)
				{
					((ConfigItem)ItemArray[i]).Serialize(serializer, stream);
				}
				SchemaConfiguration.Serialize(serializer, stream);
			}
			finally
			{
				MonitorExt.Exit(this);
			}
		}

		public new void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			byte b = (byte)stream.ReadByte();
			if (b != version)
			{
				throw new NotSupportedException("ConfigPack - Version: " + b.ToString());
			}
			base.DeSerialize(serializer, stream);
			ItemArray = CreateItemArray(_iCount + MinFreeSizeLimit);
			for (int i = 0; i < _iCount; i++)
			{
				ConfigItem item = new ConfigItem();
				item.DeSerialize(serializer, stream);
				GetInternalItemValues(item);
				ItemArray[i] = item;
			}
			SchemaConfiguration = new SchemaConfiguration();
			SchemaConfiguration.DeSerialize(serializer, stream);
		}
	}
}
