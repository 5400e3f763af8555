using System;
using System.Net.Sockets;

namespace Lorralor.Assemble.Model.Communication.Network.Client
{
	public static class SocketMfc
	{
		/// <summary>False when the peer has closed the connection.</summary>
		public static bool IsConnected(Socket socket, int timeoutMilliseconds)
		{
			return !(socket.Poll(timeoutMilliseconds * 1000, SelectMode.SelectRead) && socket.Available == 0);
		}

		/// <summary>
		/// Receives what the peer sent within the timeout; returns an empty text or the error.
		/// </summary>
		public static string Receive(Socket socket, int timeoutMilliseconds, out byte[] data)
		{
			data = new byte[0];
			try
			{
				socket.ReceiveTimeout = timeoutMilliseconds;
				byte[] buffer = new byte[Math.Max(socket.Available, 8192)];
				int count = socket.Receive(buffer);
				if (count == 0)
					return "connection closed by peer";
				Array.Resize(ref buffer, count);
				data = buffer;
				return string.Empty;
			}
			catch (SocketException ex)
			{
				return ex.SocketErrorCode.ToString();
			}
		}
	}
}
