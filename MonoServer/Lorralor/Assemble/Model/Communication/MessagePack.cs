using System;
using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Communication
{
	/// <summary>
	/// A system message of the schema: its kind, ID, text and stack trace, and the function block,
	/// port and connector it concerns.
	/// </summary>
	[Serializable]
	public class MessageItem : BaseItem, ISerializeMfc
	{
		public ResultTypes ResultType;
		public SystemMessageId MessageID;
		public string MessageText;
		public string StackTrace;

		public MessageItem()
		{
		}

		public MessageItem(ResultTypes resultType, string fbGuid, ushort fbAddress, byte connectorID, ushort connectionID, SystemMessageId messageID, string messageText, string stackTrace)
			: base(fbGuid, fbAddress, connectorID, connectionID)
		{
			ResultType = resultType;
			MessageID = messageID;
			MessageText = messageText;
			StackTrace = stackTrace;
		}

		public new void Serialize(SerializeMfc serializer, Stream stream)
		{
			stream.WriteByte(1);
			base.Serialize(serializer, stream);
			stream.WriteByte((byte)ResultType);
			stream.Write(serializer.SerializeUshort((ushort)MessageID));
			stream.Write(serializer.SerializeString(MessageText));
			stream.Write(serializer.SerializeString(StackTrace));
		}

		public new void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			byte b = (byte)stream.ReadByte();
			if (b != 1)
			{
				throw new NotSupportedException("MessageItem - Version: " + b.ToString());
			}
			base.DeSerialize(serializer, stream);
			ResultType = (ResultTypes)(byte)stream.ReadByte();
			MessageID = (SystemMessageId)serializer.DeSerializeUshort(stream);
			MessageText = serializer.DeSerializeString(stream);
			StackTrace = serializer.DeSerializeString(stream);
		}
	}

	/// <summary>
	/// A queue of messages; a full pack (more than FullLimit items) drops its oldest message.
	/// </summary>
	public class MessagePack : BasePack, ISerializeMfc
	{
		public int FullLimit = 2000;
		public ResultTypes MessageItemTypes;

		public MessagePack()
		{
			ItemArray = CreateItemArray(MinFreeSizeLimit);
		}

		public MessagePack(string fbGuid, string controlSystemGuid)
			: base(fbGuid, controlSystemGuid)
		{
			ItemArray = CreateItemArray(MinFreeSizeLimit);
		}

		protected override BaseItem[] CreateItemArray(int iSize)
		{
			return new MessageItem[iSize];
		}

		public new MessageItem Peek(int iPosition)
		{
			return (MessageItem)base.Peek(iPosition);
		}

		/// <summary>Called after the peer took the messages, before they are removed.</summary>
		public delegate void BeforeCommitFunctionDelegate(MessagePack pack);

		public bool SendToDataClient(SerializeMfc serializer, IProcessDataClient client, string remoteAddress, BeforeCommitFunctionDelegate beforeCommit)
		{
			return Transfer(MessageType.MessageWithParameterRequest, serializer, client, remoteAddress, beforeCommit == null ? null : () => beforeCommit(this));
		}

		public void Enqueue(MessageItem item)
		{
			MonitorExt.Enter(this);
			try
			{
				if (_iCount >= FullLimit)
				{
					DequeueIntern(false);
				}
				Resize(1);
				SetInternalItemValues(item, DateTime.Now.Ticks);
				ItemArray[_iTail] = item;
				_iTail++;
				_iCount++;
			}
			finally
			{
				MonitorExt.Exit(this);
			}
		}

		public MessageItem Dequeue()
		{
			MonitorExt.Enter(this);
			try
			{
				return (MessageItem)DequeueIntern(true);
			}
			finally
			{
				MonitorExt.Exit(this);
			}
		}
	}

	/// <summary>
	/// Messages of several function blocks sent in one transfer.
	/// </summary>
	public class MultiMessagePack : MessagePack
	{
		public MultiMessagePack()
		{
		}

		public MultiMessagePack(string fbGuid, string controlSystemGuid)
			: base(fbGuid, controlSystemGuid)
		{
		}
	}

	/// <summary>
	/// The packs of a function block or schema: what goes to the online server (history,
	/// visualization, messages, remote data) and to the engineering tool (offline).
	/// </summary>
	public class PacksMfc
	{
		public DataPack OnlineHistoryPack;
		public DataPack OnlineVisualizationPack;
		public DataPack OfflineVisualizationPack;
		public DataPack RemoteDataPack;
		public MessagePack OnlineMessagePack;
		public MessagePack OfflineMessagePack;
		public MultiMessagePack OnlineMultiMessagePack;

		public PacksMfc(string fbGuid, string controlSystemGuid)
		{
			OnlineHistoryPack = new DataPack(fbGuid, controlSystemGuid);
			OnlineVisualizationPack = new DataPack(fbGuid, controlSystemGuid);
			OfflineVisualizationPack = new DataPack(fbGuid, controlSystemGuid);
			RemoteDataPack = new DataPack(fbGuid, controlSystemGuid);
			OnlineMessagePack = new MessagePack(fbGuid, controlSystemGuid);
			OfflineMessagePack = new MessagePack(fbGuid, controlSystemGuid);
			OnlineMultiMessagePack = new MultiMessagePack(fbGuid, controlSystemGuid);
		}

		/// <summary>
		/// Sends a changed value or setting to the online and the offline visualization.
		/// </summary>
		public void SendVisual(DataItem item, long ticks)
		{
			OnlineVisualizationPack.Enqueue(item, ticks);
			SendVisualOffline(new DataItem(item.Property, item.Value, item.FBGuid, item.FBAddress, item.ConnectorID, item.ConnectionID, item.Modus), ticks);
		}

		public void SendVisualOffline(DataItem item)
		{
			SendVisualOffline(item, DateTime.Now.Ticks);
		}

		/// <summary>Keeps a value for the engineering tool; replaceSame replaces the pending value of the same item.</summary>
		public void SendVisualOffline(DataItem item, bool replaceSame)
		{
			OfflineVisualizationPack.Enqueue(item, DateTime.Now.Ticks, replaceSame);
		}

		public void SendVisualOffline(DataItem item, long ticks)
		{
			OfflineVisualizationPack.Enqueue(item, ticks);
		}

		/// <summary>
		/// Keeps a message for the online server and the engineering tool.
		/// </summary>
		public void SendMessage(MessageItem item)
		{
			OnlineMessagePack.Enqueue(item);
			OfflineMessagePack.Enqueue(new MessageItem(item.ResultType, item.FBGuid, item.FBAddress, item.ConnectorID, item.ConnectionID, item.MessageID, item.MessageText, item.StackTrace));
		}
	}
}
