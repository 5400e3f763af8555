namespace Lorralor.Assemble.Model.Connect
{
	/// <summary>
	/// Flags the ports set on their connectors.
	/// </summary>
	public partial class PortConnector
	{
		/// <summary>
		/// Whether the user may mark the connector to be stored to flash.
		/// </summary>
		public bool CanSend2Flash = true;
		/// <summary>
		/// Setting the same value again still passes it on.
		/// </summary>
		public bool SignalUnchangedValues;
		public bool AllowManySinkConnections = true;
		/// <summary>
		/// The port needs an incoming connection on this connector to work.
		/// </summary>
		public bool SinkConnectionListRequired;

		/// <summary>
		/// A computed output, not a stored setting.
		/// </summary>
		public bool IsDynamicValue
		{
			get { return IsOutput && !Send2Flash; }
		}
	}
}
