namespace Lorralor.Assemble.Model.Communication
{
	/// <summary>
	/// One side of a process-data connection: sends a frame of a type and keeps the answer.
	/// </summary>
	public interface IProcessDataClient
	{
		bool Trace { get; set; }

		bool Aborted { get; set; }

		bool IsRunning { get; }

		MessageType ResponseType { get; }

		byte[] ResponseValue { get; }

		void ProcessType(MessageType type, byte[] data, string remoteAddress);

		void Start();

		void Stop();
	}
}
