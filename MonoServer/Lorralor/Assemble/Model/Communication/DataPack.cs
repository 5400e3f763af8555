using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication
{
	/// <summary>
	/// A value or setting sent to the visualization, history or remote data: the property and
	/// its serialized value for a function block, port, connector or connection.
	/// </summary>
	[Serializable]
	public class DataItem : BaseItem, ISerializeMfc
	{
		public ConfigProperties Property;
		public byte[] Value;
		public byte Modus;

		public DataItem()
		{
		}

		/// <summary>
		/// Two items match in Enqueue only when all six key fields are equal.
		/// </summary>
		public DataItem(ConfigProperties property, byte[] value, string fbGuid, ushort fbAddress, byte connectorID, ushort connectionID, byte modus)
			: base(fbGuid, fbAddress, connectorID, connectionID)
		{
			Property = property;
			Value = value;
			Modus = modus;
		}

		/// <summary>
		/// The shorter overloads fill the omitted ids with their type's MaxValue.
		/// </summary>
		public DataItem(ConfigProperties property, byte[] value, string fbGuid, ushort fbAddress, byte connectorID)
			: this(property, value, fbGuid, fbAddress, connectorID, ushort.MaxValue, 0)
		{
		}

		public DataItem(ConfigProperties property, byte[] value, string fbGuid, ushort fbAddress)
			: this(property, value, fbGuid, fbAddress, byte.MaxValue, ushort.MaxValue, 0)
		{
		}

		public DataItem(ConfigProperties property, byte[] value, string fbGuid)
			: this(property, value, fbGuid, ushort.MaxValue, byte.MaxValue, ushort.MaxValue, 0)
		{
		}

		public new void Serialize(SerializeMfc serializer, Stream stream)
		{
			// Version byte; DeSerialize rejects any value but 1, so both must change together.
			stream.WriteByte(1);
			base.Serialize(serializer, stream);
			stream.Write(serializer.SerializeUshort((ushort)Property));
			stream.Write(serializer.SerializeByteArray(Value));
			stream.WriteByte(Modus);
		}

		public new void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			byte b = (byte)stream.ReadByte();
			if (b != 1)
			{
				throw new NotSupportedException("DataItem - Version: " + b.ToString());
			}
			base.DeSerialize(serializer, stream);
			Property = (ConfigProperties)serializer.DeSerializeUshort(stream);
			Value = serializer.DeSerializeByteArray(stream);
			Modus = (byte)stream.ReadByte();
		}
	}

	/// <summary>
	/// A queue of data items; a full pack (more than FullLimit items) drops its oldest item.
	/// </summary>
	public class DataPack : BasePack, ISerializeMfc
	{
		/// <summary>
		/// Once this many items are queued, each new item drops the oldest first.
		/// </summary>
		public int FullLimit = 20000;
		public uint DataItemsLimit;
		public bool FullInitialPack;
		public bool SortByTime;

		public DataPack()
		{
			ItemArray = CreateItemArray(MinFreeSizeLimit);
		}

		public DataPack(string fbGuid, string controlSystemGuid)
			: base(fbGuid, controlSystemGuid)
		{
			ItemArray = CreateItemArray(MinFreeSizeLimit);
		}

		public DataPack(bool sortByTime, byte limitPercent, string controlSystemGuid, string fbGuid)
			: this(fbGuid, controlSystemGuid)
		{
			SortByTime = sortByTime;
		}

		protected override BaseItem[] CreateItemArray(int iSize)
		{
			return new DataItem[iSize];
		}

		public new DataItem Peek(int iPosition)
		{
			return (DataItem)base.Peek(iPosition);
		}

		/// <summary>Called after the peer took the items, before they are removed.</summary>
		public delegate void BeforeCommitFunctionDelegate(DataPack pack);

		public bool SendToDataClient(MessageType type, SerializeMfc serializer, IProcessDataClient client, string remoteAddress)
		{
			return Transfer(type, serializer, client, remoteAddress, null);
		}

		public bool SendToDataClient(MessageType type, SerializeMfc serializer, IProcessDataClient client, string remoteAddress, BeforeCommitFunctionDelegate beforeCommit)
		{
			// Wraps the delegate so it receives this pack.
			return Transfer(type, serializer, client, remoteAddress, beforeCommit == null ? null : () => beforeCommit(this));
		}

		public void Enqueue(DataItem item, long ticks)
		{
			Enqueue(item, ticks, true);
		}

		public void Enqueue(DataItem item, long ticks, bool replaceSame)
		{
			MonitorExt.Enter(this);
			try
			{
				// A matching item takes the old one's slot: order and count stay the same, and no
				// item is dropped.
				if (replaceSame)
				{
					// Linear scan over the queued items, up to FullLimit per call.
					for (int i = _iPeek; i < _iTail; i++)
					{
						DataItem old = (DataItem)ItemArray[i];
						if (old.Property == item.Property && old.FBGuid == item.FBGuid && old.FBAddress == item.FBAddress && old.ConnectorID == item.ConnectorID && old.ConnectionID == item.ConnectionID && old.Modus == item.Modus)
						{
							SetInternalItemValues(item, ticks);
							ItemArray[i] = item;
							return;
						}
					}
				}
				// The oldest item is dropped before adding, so the count never exceeds FullLimit.
				if (_iCount >= FullLimit)
				{
					DequeueIntern(false);
				}
				Resize(1);
				SetInternalItemValues(item, ticks);
				ItemArray[_iTail] = item;
				_iTail++;
				_iCount++;
				if (SortByTime)
				{
					// Moves only the new item, which keeps the queue in order only if it was
					// sorted before.
					SortLastEntry();
				}
			}
			finally
			{
				MonitorExt.Exit(this);
			}
		}

		public DataItem Dequeue()
		{
			MonitorExt.Enter(this);
			try
			{
				return (DataItem)DequeueIntern(true);
			}
			finally
			{
				MonitorExt.Exit(this);
			}
		}
	}
}
