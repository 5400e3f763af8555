using System;
using System.IO;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication
{
	/// <summary>
	/// An entry of a pack: which function block (guid), port (address), connector and
	/// connection it concerns, and when it was made. In a stream the guid is its index in the
	/// pack's guid list and the time is milliseconds after the pack's start.
	/// </summary>
	[Serializable]
	public class BaseItem
	{
		public string FBGuid;
		public ushort FBAddress = ushort.MaxValue;
		public byte ConnectorID = byte.MaxValue;
		public ushort ConnectionID = ushort.MaxValue;
		public bool WasSerialized;
		private ushort guidIndex;
		private uint offsetMS;
		private long updateTicks;

		public BaseItem()
		{
		}

		public BaseItem(string fbGuid, ushort fbAddress, byte connectorID, ushort connectionID)
		{
			FBGuid = fbGuid;
			FBAddress = fbAddress;
			ConnectorID = connectorID;
			ConnectionID = connectionID;
			updateTicks = DateTime.Now.Ticks;
		}

		public BaseItem(BaseItem old)
			: this(old.FBGuid, old.FBAddress, old.ConnectorID, old.ConnectionID)
		{
			offsetMS = old.offsetMS;
			updateTicks = old.updateTicks;
		}

		/// <summary>
		/// Puts the item into a pack: its guid into the pack's list and its time after the start.
		/// </summary>
		public void SetValues(ref string[] fbGuids, long startTicks, long timeTicks)
		{
			int index = Array.IndexOf(fbGuids, FBGuid);
			if (index < 0)
			{
				index = fbGuids.Length;
				Array.Resize(ref fbGuids, index + 1);
				fbGuids[index] = FBGuid;
			}
			guidIndex = (ushort)index;
			updateTicks = timeTicks;
			offsetMS = timeTicks > startTicks ? (uint)((timeTicks - startTicks) / TimeSpan.TicksPerMillisecond) : 0;
		}

		/// <summary>
		/// Takes the guid of a read item from the pack's list.
		/// </summary>
		public void SetValues(ref string[] fbGuids)
		{
			if (guidIndex < fbGuids.Length)
			{
				FBGuid = fbGuids[guidIndex];
			}
		}

		public long GetUpdateTime()
		{
			return updateTicks;
		}

		public long GetTimeTicks(long startTicks)
		{
			return startTicks + offsetMS * TimeSpan.TicksPerMillisecond;
		}

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.Write(serializer.SerializeUshort(guidIndex));
			stream.Write(serializer.SerializeUshort(FBAddress));
			stream.WriteByte(ConnectorID);
			stream.Write(serializer.SerializeUshort(ConnectionID));
			stream.Write(serializer.SerializeUint(offsetMS));
			WasSerialized = true;
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			guidIndex = serializer.DeSerializeUshort(stream);
			FBAddress = serializer.DeSerializeUshort(stream);
			ConnectorID = (byte)serializer.DeSerialize(stream, typeof(byte));
			ConnectionID = serializer.DeSerializeUshort(stream);
			offsetMS = serializer.DeSerializeUint(stream);
		}
	}
}
