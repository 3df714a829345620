/*
 * Holds one TCP connection. Connect must run before Send, ReadLine or Read, which use its stream.
 * Close does nothing if no client was ever created.
 */
using System.Net.Sockets;
using System.Text;

namespace LastFMPPC
{
	internal class SocketConnection
	{
		private string host;
		private int port;
		private TcpClient client = null;
		private NetworkStream stream = null;

		public SocketConnection(string host, int port)
		{
			this.host = host;
			this.port = port;
		}

		public void Connect()
		{
			client = new TcpClient(host, port);
			stream = client.GetStream();
		}

		public void Send(string text)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
		}

		public string ReadLine()
		{
			StringBuilder line = new StringBuilder();
			int b;
			// Bytes are read one at a time, so nothing past the newline is used up. Carriage
			// returns are dropped, and each byte becomes one char.
			while ((b = stream.ReadByte()) != -1 && b != '\n')
			{
				if (b != '\r')
				{
					line.Append((char)b);
				}
			}
			return line.ToString();
		}

		/// <summary>
		/// The size comes before the offset here, the reverse of Stream.Read.
		/// </summary>
		public int Read(byte[] buffer, int size, int offset)
		{
			return stream.Read(buffer, offset, size);
		}

		public void Close()
		{
			if (client != null)
			{
				client.Close();
			}
		}
	}
}
