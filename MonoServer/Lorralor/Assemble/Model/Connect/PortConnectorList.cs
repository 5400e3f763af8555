/*
 * Keeps a growable array of PortConnectorEntry for one port, where count marks how many leading
 * slots are live. Add rejects a connector that is already present (same Port and ConID) and gives
 * the new entry an order one above the last entry's. Remove shifts later entries down, and for an
 * entry exposed on a function-block port it also removes the connector from that port's list.
 * CreateFBArray rebuilds the whole list for a function-block port: two fixed connectors first,
 * then every exposed connector gathered from a list of ports. Lookups by ConID match only
 * connectors whose Port is this list's port.
 */
using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Ports;

namespace Lorralor.Assemble.Model.Connect
{
	public class PortConnectorList : IDisposable
	{
		/// <summary>
		/// Only slots [0, count) are live. Later slots are null.
		/// </summary>
		private PortConnectorEntry[] entries;

		private int count;

		private PortBaseMfc port;

		public int Count
		{
			get
			{
				return this.count;
			}
		}

		/// <summary>
		/// Returns the backing array itself, whose length can exceed Count, so callers must stop at
		/// Count.
		/// </summary>
		public PortConnectorEntry[] Values
		{
			get
			{
				return this.entries;
			}
		}

		public bool HasFreeConnectors
		{
			get
			{
				for (int i = 0; i < this.count; i++)
				{
					PortConnectorEntry portConnectorEntry = this.entries[i];
					if (portConnectorEntry != null && (portConnectorEntry.IsFBInput || portConnectorEntry.IsFBOutput))
					{
						return true;
					}
				}
				return false;
			}
		}

		public bool HasConnection
		{
			get
			{
				for (int i = 0; i < this.count; i++)
				{
					PortConnectorEntry portConnectorEntry = this.entries[i];
					if (portConnectorEntry != null && portConnectorEntry.Connector.IsConnected)
					{
						return true;
					}
				}
				return false;
			}
		}

		public PortConnectorList(PortBaseMfc port)
		{
			this.port = port;
			this.entries = new PortConnectorEntry[10];
		}

		public PortConnectorEntry Get(int iOrder)
		{
			// Indexes at or beyond count are rejected even when the array slot exists.
			if (iOrder < this.count && iOrder < this.entries.Length)
			{
				return this.entries[iOrder];
			}
			throw new IndexOutOfRangeException("PortConnectorList Get - Index not found: " + iOrder.ToString());
		}

		private void SetEntry(byte order, PortConnector connector)
		{
			this.entries[order] = new PortConnectorEntry(this.port, order, connector, false, false);
		}

		private void SetEntry(byte order, PortConnector connector, bool hideInput, bool hideOutput)
		{
			this.entries[order] = new PortConnectorEntry(this.port, order, connector, hideInput, hideOutput);
		}

		private bool IsSameConnector(PortConnector first, PortConnector second)
		{
			// Connectors are equal when they have the same owning port and the same ConID; they
			// need not be the same object.
			return first.Port == second.Port && first.ConID == second.ConID;
		}

		public bool Add(PortConnector pcon)
		{
			return this.Add(pcon, false, false);
		}

		public bool Add(PortConnector pcon, bool hideInput, bool hideOutput)
		{
			for (int i = 0; i < this.count; i++)
			{
				if (this.IsSameConnector(this.entries[i].Connector, pcon))
				{
					return false;
				}
			}
			byte order = 0;
			if (this.count > 0)
			{
				// Orders are not renumbered after Remove. For example, with orders 0,1,2, removing
				// 1 leaves 0,2, and the next Add gets 3. The byte cast wraps 255 + 1 to 0.
				order = (byte)(this.entries[this.count - 1].Order + 1);
			}
			// Grows only when count has reached the array length, and then by a single slot. For
			// example, length 10 with count 10 becomes 11, so every Add past capacity copies the
			// whole array.
			this.EnsureCapacity(this.count);
			this.entries[this.count] = new PortConnectorEntry(this.port, order, pcon, hideInput, hideOutput);
			this.count++;
			return true;
		}

		private void EnsureCapacity(int iCount)
		{
			if (iCount >= this.entries.Length)
			{
				PortConnectorEntry[] array = new PortConnectorEntry[iCount + 1];
				for (int i = 0; i < this.entries.Length; i++)
				{
					array[i] = this.entries[i];
				}
				// The old array is cleared only after the new one is in place, so no entry is lost
				// during the swap.
				PortConnectorEntry[] array2 = this.entries;
				this.entries = array;
				for (int j = 0; j < array2.Length; j++)
				{
					array2[j] = null;
				}
			}
		}

		public bool Remove(PortConnector pcon)
		{
			if (this.count < 1)
			{
				return false;
			}
			int i = 0;
			while (i < this.count && !this.IsSameConnector(this.entries[i].Connector, pcon))
			{
				i++;
			}
			// i equal to count means the scan found no match.
			if (i >= this.count || !this.IsSameConnector(this.entries[i].Connector, pcon))
			{
				return false;
			}
			PortConnectorEntry portConnectorEntry = this.entries[i];
			// An exposed entry is also removed from the function-block port's own list, and its
			// FbPort link is cleared.
			if (portConnectorEntry.FbPort != null && (portConnectorEntry.IsFBInput || portConnectorEntry.IsFBOutput))
			{
				portConnectorEntry.FbPort.ConnectorList.Remove(pcon);
				portConnectorEntry.FbPort = null;
			}
			// Shifts later entries down one slot to close the gap. For example, removing index 1
			// of [a,b,c] gives [a,c].
			int num = i;
			i++;
			while (i < this.count)
			{
				this.entries[num] = this.entries[i];
				num++;
				i++;
			}
			this.count--;
			// Clears the now-unused last slot so it matches the rule that slots past count are
			// null.
			this.entries[this.count] = null;
			return true;
		}

		public PortConnector FindConnectorByConID(ushort iConID)
		{
			for (int i = 0; i < this.count; i++)
			{
				PortConnectorEntry portConnectorEntry = this.entries[i];
				// Matches only connectors owned by this list's port, not connectors taken in from
				// other ports.
				if (portConnectorEntry != null && portConnectorEntry.Connector != null && this.port == portConnectorEntry.Connector.Port && portConnectorEntry.Connector.ConID == iConID)
				{
					return this.entries[i].Connector;
				}
			}
			return null;
		}

		public PortConnectorEntry FindConnectorEntryByConID(ushort iConID)
		{
			for (int i = 0; i < this.count; i++)
			{
				PortConnectorEntry portConnectorEntry = this.entries[i];
				if (portConnectorEntry != null && portConnectorEntry.Connector != null && this.port == portConnectorEntry.Connector.Port && portConnectorEntry.Connector.ConID == iConID)
				{
					return this.entries[i];
				}
			}
			return null;
		}

		public void Dispose()
		{
			this.RemoveAllConnectors();
			this.port = null;
		}

		/// <summary>
		/// Drops references without calling Dispose on the entries, so no function-block
		/// notifications are sent.
		/// </summary>
		public void RemoveAllConnectors()
		{
			if (this.entries == null)
			{
				return;
			}
			for (int i = 0; i < this.count; i++)
			{
				if (i < this.entries.Length && this.entries[i] != null)
				{
					this.entries[i] = null;
				}
			}
			this.count = 0;
		}

		/// <summary>
		/// Replaces the current entries without disposing them. A first pass counts exposed
		/// connectors so the array has exactly that many plus two slots. For example, three exposed
		/// connectors give count 5, with FreigabeInt at order 0, Current at 1, and the exposed ones
		/// at 2 to 4.
		/// </summary>
		public void CreateFBArray(PortConnector FreigabeInt, PortConnector Current, PortBaseMfcList PortListMfc, PortBaseMfc fbPort)
		{
			int num = 0;
			int portCount = PortListMfc.Count;
			for (int i = 0; i < portCount; i++)
			{
				PortBaseMfc portBaseMfc = PortListMfc.Values[i];
				int count2 = portBaseMfc.ConnectorList.Count;
				for (int j = 0; j < count2; j++)
				{
					// Reads the other list's private array directly, which is allowed because it
					// is the same class.
					PortConnectorEntry portConnectorEntry = portBaseMfc.ConnectorList.entries[j];
					if (portConnectorEntry.IsFBInput || portConnectorEntry.IsFBOutput)
					{
						num++;
					}
				}
			}
			this.count = num + 2;
			this.entries = new PortConnectorEntry[this.count];
			byte order = 0;
			this.SetEntry(order, FreigabeInt);
			order += 1;
			this.SetEntry(order, Current);
			portCount = PortListMfc.Count;
			for (int k = 0; k < portCount; k++)
			{
				PortBaseMfc portBaseMfc2 = PortListMfc.Values[k];
				int count3 = portBaseMfc2.ConnectorList.Count;
				for (int l = 0; l < count3; l++)
				{
					PortConnectorEntry portConnectorEntry2 = portBaseMfc2.ConnectorList.entries[l];
					if (portConnectorEntry2.IsFBInput || portConnectorEntry2.IsFBOutput)
					{
						order += 1;
						if (portConnectorEntry2.FbPort == null)
						{
							portConnectorEntry2.FbPort = fbPort;
						}
						else
						{
							portConnectorEntry2.FbPort = fbPort;
						}
						// An entry exposed only as an FB input gets hideOutput true, so its
						// UseOutput is false on this port. The reverse holds for an output-only
						// entry.
						this.SetEntry(order, portConnectorEntry2.Connector, !portConnectorEntry2.IsFBInput, !portConnectorEntry2.IsFBOutput);
					}
				}
			}
		}

		/// <summary>
		/// For each input connector, copies ConnValue into Value. Output connectors are left
		/// unchanged.
		/// </summary>
		public void RefreshInputValues()
		{
			for (int i = 0; i < this.count; i++)
			{
				PortConnectorEntry portConnectorEntry = this.entries[i];
				if (portConnectorEntry != null && portConnectorEntry.Connector != null)
				{
					PortConnector connector = portConnectorEntry.Connector;
					if (connector.IsInput)
					{
						connector.Value = connector.ConnValue;
					}
				}
			}
		}
	}
}
