/*
 * Performs one HTTP/1.0 GET per Req call over a new SocketConnection. It requires a 200 status,
 * skips the headers and stores the body as lines in Response. Every failure, except a bad port
 * string given to the constructor, comes out as LastException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LastFMPPC
{
	internal class HttpClient
	{
		private string host;
		private int port;
		private List<string> response = new List<string>();

		public HttpClient(string host, string port)
		{
			this.host = host;
			this.port = int.Parse(port);
		}

		public List<string> Response
		{
			get
			{
				return response;
			}
		}

		public void Req(string path)
		{
			SocketConnection sc = new SocketConnection(host, port);
			try
			{
				sc.Connect();
				sc.Send("GET " + path + " HTTP/1.0\r\n");
				sc.Send("Host: " + host + "\r\n");
				sc.Send("\r\n");
				string status = sc.ReadLine();
				string[] statusParts = status.Split(' ');
				// A status line such as "HTTP/1.0 200 OK" puts the code second. Any other code, or
				// an empty line at end of stream, throws.
				if (statusParts.Length < 2 || statusParts[1] != "200")
				{
					throw new LastException("HttpClient.Req: " + status);
				}
				// ReadLine also returns an empty line at end of stream, so this loop stops even if
				// the connection drops.
				while (sc.ReadLine().Length > 0)
				{
				}
				MemoryStream body = new MemoryStream();
				byte[] buffer = new byte[4096];
				int size;
				while ((size = sc.Read(buffer, buffer.Length, 0)) > 0)
				{
					body.Write(buffer, 0, size);
				}
				// Response is replaced only here, so a failed call keeps the previous lines. A
				// trailing newline leaves an empty last entry.
				response = new List<string>(Encoding.UTF8.GetString(body.ToArray()).Replace("\r", "").Split('\n'));
			}
			catch (LastException e)
			{
				throw e;
			}
			catch (Exception e)
			{
				throw new LastException("HttpClient.Req: " + e.Message);
			}
			finally
			{
				sc.Close();
			}
		}
	}
}
