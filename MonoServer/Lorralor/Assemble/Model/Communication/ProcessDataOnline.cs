using System;
using System.IO;
using System.Net.Sockets;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Communication.Network.Client;

namespace Lorralor.Assemble.Model.Communication
{
	/// <summary>
	/// The runtime's connection to the online server named by the schema (ClientHostname,
	/// ClientPort): each request is a frame as on the engineering-tool port, answered by one frame.
	/// </summary>
	public class ProcessDataOnline : ProcessDataClientBase, IProcessDataClient
	{
		/// <summary>
		/// In milliseconds: 10 s for connecting, sending and each single receive.
		/// </summary>
		private const int Timeout = 10000;
		private readonly string _version;
		private Socket _socket;
		private string _hostname = string.Empty;
		private int _port;

		public ProcessDataOnline(string version)
		{
			_version = version;
			DataClient = this;
			MyId = "Online";
		}

		public bool IsRunning { get; private set; }

		/// <summary>Set when the connection broke; the client then sends its full data again.</summary>
		public bool Aborted { get; set; }

		public void Start()
		{
			IsRunning = true;
		}

		public void Stop()
		{
			IsRunning = false;
			Close();
		}

		public void SetGlobalSchema(SchemaMfc schema)
		{
			Schema = schema;
			RefreshHostname();
		}

		/// <summary>Takes the server's address from the schema; a new address closes the connection.</summary>
		public void RefreshHostname()
		{
			// An unchanged address keeps the open socket; no schema leaves everything as it is.
			if (Schema == null || (_hostname == Schema.ClientHostname && _port == Schema.ClientPort))
				return;
			_hostname = Schema.ClientHostname ?? string.Empty;
			_port = Schema.ClientPort;
			Close();
		}

		public void PingOnlineServer()
		{
			if (Schema == null)
				return;
			using (MemoryStream ms = new MemoryStream())
			{
				ms.Write(_serializer.SerializeString(Schema.ControlSystemGuid));
				ms.Write(_serializer.SerializeString(_version));
				ProcessType(MessageType.Ping10, ms.ToArray(), string.Empty);
			}
		}

		public void ProcessType(MessageType type, byte[] data, string remoteAddress)
		{
			try
			{
				// The socket is opened on the first request and reused; a failure closes it, so
				// the next request connects anew.
				if (_socket == null)
				{
					// Without a hostname the request fails at once, without a connection attempt.
					if (string.IsNullOrEmpty(_hostname))
					{
						ResponseFailed();
						return;
					}
					Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					socket.SendTimeout = Timeout;
					// The socket is kept only after a connect within Timeout.
					if (!socket.ConnectAsync(_hostname, _port).Wait(Timeout))
						throw new TimeoutException("connect " + _hostname + ":" + _port);
					_socket = socket;
				}
				if (!SendData(type, data))
					throw new IOException("frame not sent");
				byte[] buffer = new byte[0];
				// Receives until a whole frame is buffered. Timeout applies per receive, so a
				// slowly arriving frame can take longer than 10 s in total.
				while (!ApplicationLayerTransmitionControl.IsIntegratedDataWaiting(buffer))
				{
					string error = SocketMfc.Receive(_socket, Timeout, out byte[] received);
					if (error != string.Empty)
						throw new IOException(error);
					buffer = buffer.AddByteArrays(received);
				}
				GetResponseTypeAndValue(ApplicationLayerTransmitionControl.ExtractIntegratedDataFromBuffer(ref buffer));
			}
			catch (Exception ex)
			{
				// Any failure closes the socket, sets Aborted so the full data is sent again, and
				// reports the response as failed.
				LogMfc.DebugExc(MyId + " " + type, ex);
				Close();
				Aborted = true;
				ResponseFailed();
			}
		}

		public override bool SendData(MessageType type, byte[] dataBytes)
		{
			// Encrypted when possible, then framed with the message type as prefix byte.
			byte[] data = EncryptDataIfPossible(dataBytes);
			return ApplicationLayerTransmitionControl.SendPrefix(_socket, (byte)type, ref data);
		}

		private void Close()
		{
			if (_socket != null)
			{
				_socket.Close();
				_socket = null;
			}
		}
	}
}
