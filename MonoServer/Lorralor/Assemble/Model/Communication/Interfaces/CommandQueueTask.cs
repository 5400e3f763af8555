namespace Lorralor.Assemble.Model.Communication.Interfaces
{
	/// <summary>
	/// Requests to the schema's command queue.
	/// </summary>
	public enum CommandQueueTask
	{
		TraceOff = 0,
		TraceOn = 1
	}
}
