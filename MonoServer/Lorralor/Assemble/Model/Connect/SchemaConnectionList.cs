/*
 * Keeps a PortConnectionMfcList of connections plus an ArrayList of SchemaConnectionListItem. Each
 * item is keyed by function-block GUID, address and connector ID and holds a source and a sink
 * connection list. GetSourceConnectionList and GetSinkConnectionList take an index hint by ref:
 * they check that slot first, then scan, then create and append a new item. Either way they write
 * back the index where the item was found or added, so a caller that reuses the index skips the
 * scan next time. A source lookup and a sink lookup with the same key share one item. Get only
 * searches and returns null when the key is absent.
 */
using System;
using System.Collections;
using Lorralor.Assemble.Model.Ports;

namespace Lorralor.Assemble.Model.Connect
{
	public class SchemaConnectionList : IDisposable
	{
		public PortConnectionMfcList Connections = new PortConnectionMfcList(100);

		private ArrayList sourceAndSinkConnections = new ArrayList();

		public ArrayList SourceAndSinkConnections
		{
			get
			{
				return this.sourceAndSinkConnections;
			}
		}

		public void Add(SchemaConnectionListItem item)
		{
			this.sourceAndSinkConnections.Add(item);
		}

		public void Remove(SchemaConnectionListItem item)
		{
			this.sourceAndSinkConnections.Remove(item);
		}

		public PortConnectionMfcList GetSourceConnectionList(string fbGuid, ushort fbAddress, byte conId, ref int iIndex)
		{
			// Only the upper bound of the hint is checked. A negative hint makes the ArrayList
			// indexer throw ArgumentOutOfRangeException.
			if (iIndex < this.sourceAndSinkConnections.Count)
			{
				SchemaConnectionListItem schemaConnectionListItem = this.sourceAndSinkConnections[iIndex] as SchemaConnectionListItem;
				if (schemaConnectionListItem.FBGuid == fbGuid && schemaConnectionListItem.FBAddress == fbAddress && schemaConnectionListItem.ConId == conId)
				{
					return schemaConnectionListItem.SourceConnectionList;
				}
			}
			int count = this.sourceAndSinkConnections.Count;
			for (int i = 0; i < count; i++)
			{
				SchemaConnectionListItem schemaConnectionListItem2 = this.sourceAndSinkConnections[i] as SchemaConnectionListItem;
				if (schemaConnectionListItem2.FBGuid == fbGuid && schemaConnectionListItem2.FBAddress == fbAddress && schemaConnectionListItem2.ConId == conId)
				{
					iIndex = i;
					return schemaConnectionListItem2.SourceConnectionList;
				}
			}
			// No match creates an item with empty lists, so this method never returns null. For
			// example, with 3 items and no match, iIndex becomes 3.
			SchemaConnectionListItem schemaConnectionListItem3 = new SchemaConnectionListItem(fbGuid, fbAddress, conId);
			iIndex = this.sourceAndSinkConnections.Count;
			this.sourceAndSinkConnections.Add(schemaConnectionListItem3);
			return schemaConnectionListItem3.SourceConnectionList;
		}

		public PortConnectionMfcList GetSinkConnectionList(string fbGuid, ushort fbAddress, byte conId, ref int iIndex)
		{
			if (iIndex < this.sourceAndSinkConnections.Count)
			{
				SchemaConnectionListItem schemaConnectionListItem = this.sourceAndSinkConnections[iIndex] as SchemaConnectionListItem;
				if (schemaConnectionListItem.FBGuid == fbGuid && schemaConnectionListItem.FBAddress == fbAddress && schemaConnectionListItem.ConId == conId)
				{
					return schemaConnectionListItem.SinkConnectionList;
				}
			}
			int count = this.sourceAndSinkConnections.Count;
			for (int i = 0; i < count; i++)
			{
				SchemaConnectionListItem schemaConnectionListItem2 = this.sourceAndSinkConnections[i] as SchemaConnectionListItem;
				if (schemaConnectionListItem2.FBGuid == fbGuid && schemaConnectionListItem2.FBAddress == fbAddress && schemaConnectionListItem2.ConId == conId)
				{
					iIndex = i;
					return schemaConnectionListItem2.SinkConnectionList;
				}
			}
			// Creates the same kind of item as the source lookup, so a later source lookup with
			// this key reuses it.
			SchemaConnectionListItem schemaConnectionListItem3 = new SchemaConnectionListItem(fbGuid, fbAddress, conId);
			iIndex = this.sourceAndSinkConnections.Count;
			this.sourceAndSinkConnections.Add(schemaConnectionListItem3);
			return schemaConnectionListItem3.SinkConnectionList;
		}

		public SchemaConnectionListItem Get(string fbGuid, ushort fbAddress, byte conId)
		{
			int count = this.sourceAndSinkConnections.Count;
			for (int i = 0; i < count; i++)
			{
				SchemaConnectionListItem schemaConnectionListItem = (SchemaConnectionListItem)this.sourceAndSinkConnections[i];
				if (schemaConnectionListItem.FBGuid == fbGuid && schemaConnectionListItem.FBAddress == fbAddress && schemaConnectionListItem.ConId == conId)
				{
					return schemaConnectionListItem;
				}
			}
			return null;
		}

		/// <summary>
		/// The items are removed from the list but not disposed. The null checks let Dispose run
		/// more than once.
		/// </summary>
		public void Dispose()
		{
			if (this.Connections != null)
			{
				this.Connections.Dispose();
				this.Connections = null;
			}
			if (this.sourceAndSinkConnections != null)
			{
				this.sourceAndSinkConnections.Clear();
				this.sourceAndSinkConnections = null;
			}
		}
	}
}
