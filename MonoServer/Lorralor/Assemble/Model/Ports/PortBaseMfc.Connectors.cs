using System;
using System.Threading;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports
{
	/// <summary>
	/// Creates the dynamic connector with this index.
	/// </summary>
	public delegate PortConnector CreateMultiPortConnector(int index);

	/// <summary>
	/// Dynamic connectors (their number is ConnectorCount), config edits and the enable of
	/// timed ports.
	/// </summary>
	public abstract partial class PortBaseMfc
	{
		protected ushort _connectorCount;

		/// <summary>
		/// Whether the engineering tool may change ConfigType.
		/// </summary>
		public bool CanChangeConfig;

		public event PortEventHandler ConnectorCountChanged;

		/// <summary>
		/// Enabled externally and internally and without error.
		/// </summary>
		public bool FreigabeEIC
		{
			get { return FreigabeEuI && !FreigabeErr; }
		}

		protected void SignalConnectorCountChanged()
		{
			if (ConnectorCountChanged != null)
			{
				ConnectorCountChanged(this);
			}
		}

		public bool PortMonitorTryEnter(int milliseconds)
		{
			return Monitor.TryEnter(portMonitor, milliseconds);
		}

		public void DisposeConnectors(PortConnector[] connectors)
		{
			if (connectors == null) return;
			for (int i = 0; i < connectors.Length; i++)
			{
				DisposeConnector(ref connectors[i]);
			}
		}

		/// <summary>
		/// Sizes the array to ConnectorCount: surplus connectors are disposed, missing ones are
		/// created and added to the list; existing ones are kept.
		/// </summary>
		public void ManageMultiPortConnector(ref PortConnector[] connectors, CreateMultiPortConnector create)
		{
			PortConnector[] old = connectors ?? new PortConnector[0];
			PortConnector[] result = new PortConnector[ConnectorCount];
			for (int i = 0; i < old.Length; i++)
			{
				if (i < result.Length) result[i] = old[i];
				else DisposeConnector(ref old[i]);
			}
			for (int i = old.Length; i < result.Length; i++)
			{
				result[i] = create(i);
				ConnectorList.Add(result[i]);
			}
			connectors = result;
		}

		public void ManageMultiPortConnector(ref PortConnector[] connectors1, ref PortConnector[] connectors2, CreateMultiPortConnector create1, CreateMultiPortConnector create2)
		{
			ManageMultiPortConnector(ref connectors1, create1);
			ManageMultiPortConnector(ref connectors2, create2);
		}
	}
}
