using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Network.Client;
using Lorralor.Assemble.Model.Compatibility;

namespace Tests.Start
{
	/// <summary>
	/// Stands in for the online server on a free loopback port: keeps every request of the
	/// runtime's online client (decrypted by the framing's own code) and answers Ok, a function
	/// block pack with FunctionBlockPackResponse and the config pack in Config.
	/// </summary>
	public sealed class OnlineServerStandIn : CommBaseResponse, IDisposable
	{
		private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
		public readonly ConcurrentQueue<(MessageType Type, byte[] Value)> Requests = new ConcurrentQueue<(MessageType, byte[])>();
		public volatile byte[] Config = new byte[0];

		public OnlineServerStandIn()
		{
			_listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public ushort Port => (ushort)((IPEndPoint)_listener.LocalEndpoint).Port;

		private void Serve()
		{
			try
			{
				while (true)
				{
					using (Socket socket = _listener.AcceptSocket())
					{
						byte[] buffer = new byte[0];
						while (SocketMfc.Receive(socket, 60000, out byte[] received) == string.Empty)
						{
							buffer = buffer.AddByteArrays(received);
							while (ApplicationLayerTransmitionControl.IsIntegratedDataWaiting(buffer))
							{
								DecodeResponse(ApplicationLayerTransmitionControl.ExtractIntegratedDataFromBuffer(ref buffer));
								Requests.Enqueue((ResponseType, ResponseValue));
								bool pack = ResponseType == MessageType.FunctionBlockPackRequest;
								byte[] answer = pack ? EncryptDataIfPossible(Config) : new byte[0];
								ApplicationLayerTransmitionControl.SendPrefix(socket, (byte)(pack ? MessageType.FunctionBlockPackResponse : MessageType.Ok), ref answer);
							}
						}
					}
				}
			}
			catch (SocketException)
			{
				// The listener was stopped.
			}
		}

		public void Dispose()
		{
			_listener.Stop();
		}
	}
}
