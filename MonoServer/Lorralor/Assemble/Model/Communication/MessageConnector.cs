namespace Lorralor.Assemble.Model.Communication
{
	/// <summary>
	/// Holder of the process-wide message connection (GlobalsMfc.MessageConnector).
	/// </summary>
	public class MessageConnector
	{
	}
}
