namespace Lorralor.Assemble.Model.Communication.CustomProtocol
{
	/// <summary>
	/// Line and timeouts (ms, -1 = no limit) shared by the custom protocol connections.
	/// </summary>
	public abstract class ConnectCustomBase
	{
		public bool Trace;
		public int WaitAfterWriteTimeout;
		public int WaitForPrefixTimeout;
		public int WriteTimeout;
		public int ReadTimeout;
		protected SerialPortProtocolConnector _connector;
	}
}
