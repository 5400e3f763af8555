/*
 * Identifies one connector of a function block by GUID, address and connector ID, and carries its
 * source and sink connection lists, both created at construction. Dispose disposes both lists and
 * sets them to null, so a second call does nothing.
 */
using System;
using Lorralor.Assemble.Model.Ports;

namespace Lorralor.Assemble.Model.Connect
{
	public class SchemaConnectionListItem : IDisposable
	{
		public ushort FBAddress;

		public byte ConId;

		public string FBGuid;

		public PortConnectionMfcList SourceConnectionList = new PortConnectionMfcList(2);

		public PortConnectionMfcList SinkConnectionList = new PortConnectionMfcList(2);

		public SchemaConnectionListItem(string fbGuid, ushort fbAddress, byte conId)
		{
			this.FBAddress = fbAddress;
			this.ConId = conId;
			this.FBGuid = fbGuid;
		}

		public void Dispose()
		{
			if (this.SourceConnectionList != null)
			{
				this.SourceConnectionList.Dispose();
				this.SourceConnectionList = null;
			}
			if (this.SinkConnectionList != null)
			{
				this.SinkConnectionList.Dispose();
				this.SinkConnectionList = null;
			}
		}
	}
}
