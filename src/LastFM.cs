/*
 * Drives a Last.fm radio session. Connect starts two threads: one performs the HTTP handshake and
 * then pulls the audio stream into a shared ring buffer, and the other drains that buffer into the
 * native MP3 player. The two threads coordinate only through the ring buffer's fill level, the
 * state field and the quit flag. Every state change, error and metadata result goes out through
 * the onState, onError and onMetadata delegates, on whichever thread raised it. Commands, station
 * changes and now-playing queries reuse the session, base URL and base path saved by the
 * handshake, so they act only once the state shows a connection.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;

namespace LastFMPPC
{
	/// <summary>
	/// Carries a message in Text; the catch blocks in this namespace report Text rather than
	/// Message.
	/// </summary>
	internal class LastException : Exception
	{
		string text = string.Empty;
		public LastException() { }
		public LastException(string text)
		{
			this.text = text;
		}
		public string Text
		{
			get
			{
				return text;
			}
		}
	}

	public delegate void LastFMErrorCB(string message);

	public delegate void LastFMMetadataCB(Metadata metadata);

	public enum LastFMState
	{
		Disconnected,
		Connecting,
		Connected,
		Buffering,
		Playing,
		Disconnecting,
		Error
	};
	public delegate void LastFMStateCB(LastFMState state);

	public delegate void VoidInvoker();

	public class LastFM : IDisposable
	{
		private LastFMState state = LastFMState.Disconnected;
		private string name = "";
		private string passwordMd5 = "";
		private string session = "";
		private string streamUrl = "";
		private string baseUrl = "";
		private string basePath = "";

		private bool quit = false;
		private Thread streamingThread = null;
		private Thread playingThread = null;

		/// <summary>
		/// The handshake host and port can be overridden through LASTFM_HOST and LASTFM_PORT; port
		/// stays a string because it is handed straight to HttpClient.
		/// </summary>
		private static readonly string host = Environment.GetEnvironmentVariable("LASTFM_HOST") ?? "ws.audioscrobbler.com";
		private static readonly string port = Environment.GetEnvironmentVariable("LASTFM_PORT") ?? "80";
		private const string version = "0.0.1";
		private const string platform = "windows";
		/// <summary>
		/// Streaming and playback move audio in 4000-byte chunks, and the ring buffer holds eight
		/// of them, 32000 bytes.
		/// </summary>
		private const int streamingUnit = 4000;
		private const int ringbufferSlots = 8;
		private byte[] streamingBuffer = new byte[streamingUnit];
		private byte[] playingBuffer = new byte[streamingUnit];
		private Ringbuffer ringbuffer = new Ringbuffer(streamingUnit * ringbufferSlots);

		private bool disposed = false;

		public LastFMStateCB onState;
		public LastFMErrorCB onError;
		public LastFMMetadataCB onMetadata;

		/// <summary>
		/// Null callbacks are skipped. Both worker threads are created here but started only by
		/// Connect.
		/// </summary>
		public LastFM(LastFMStateCB stateCB, LastFMErrorCB errorCB, LastFMMetadataCB metadataCB)
		{
			if (stateCB != null)
			{
				onState += stateCB;
			}
			if (errorCB != null)
			{
				onError += errorCB;
			}
			if (metadataCB != null)
			{
				onMetadata += metadataCB;
			}
			streamingThread = new Thread(StreamingProc);
			playingThread = new Thread(PlayingProc);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Stops the workers cooperatively: quit is raised, then the method waits three seconds for
		/// both loops to notice it, close their socket and player, and exit; the threads are not
		/// joined. Calls after the first do nothing.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			if (!disposed)
			{
				State = LastFMState.Disconnecting;
				quit = true;
				Thread.Sleep(3000);
				State = LastFMState.Disconnected;
			}
			disposed = true;
		}

		public LastFMState LastFMState
		{
			get
			{
				return state;
			}
		}

		/// <summary>
		/// Setting state always notifies onState, even when the value is unchanged, and does so on
		/// the calling thread, usually a worker.
		/// </summary>
		private LastFMState State
		{
			set
			{
				state = value;
				if (onState != null)
				{
					onState(state);
				}
			}
		}

		private void Error(string message)
		{
			if (onError != null)
			{
				onError(message);
			}
		}

		private void MetadataHandler(Metadata metadata)
		{
			if (onMetadata != null)
			{
				onMetadata(metadata);
			}
		}

		/// <summary>
		/// Acts only from Disconnected. The Thread objects come from the constructor and a Thread
		/// can be started only once, so a later Connect on the same object throws, and that is
		/// rethrown as LastException.
		/// </summary>
		public void Connect(string name, string passwordMd5)
		{
			if (state != LastFMState.Disconnected)
			{
				return;
			}
			this.name = name;
			this.passwordMd5 = passwordMd5;
			try
			{
				playingThread.Start();
				streamingThread.Start();
			}
			catch (Exception e)
			{
				State = LastFMState.Disconnected;
				throw new LastException("LastFM.Connect: " + e.Message);
			}
		}

		/// <summary>
		/// Runs on the streaming thread: handshake, parse the stream URL, open a socket, check the
		/// HTTP status line, then copy audio into the ring buffer until quit. Any failure reports
		/// an error, sets Error and closes the socket.
		/// </summary>
		private void StreamingProc()
		{
			SocketConnection sc = null;
			try
			{
				State = LastFMState.Connecting;

				HttpClient hc = new HttpClient(host, LastFM.port);
				hc.Req("/radio/handshake.php?version=" + version + "&platform=" + platform + "&username=" + Uri.EscapeDataString(name) + "&passwordmd5=" + passwordMd5);
				Dictionary<string, string> d = ParseResponse(hc.Response);
				// The handshake reply must hold session, stream_url, base_url and base_path; a
				// session of FAILED means the credentials were rejected.
				if (!d.ContainsKey("session"))
				{
					throw new LastException("LastFM.ConnectProc: Bad handshake!");
				}
				session = d["session"];
				if (session == "FAILED")
				{
					throw new LastException("LastFM.ConnectProc: Invalid username or password!");
				}
				if (!d.ContainsKey("stream_url") || !d.ContainsKey("base_url") || !d.ContainsKey("base_path"))
				{
					throw new LastException("LastFM.ConnectProc: No streaming url!");
				}

				State = LastFMState.Connected;

				streamUrl = d["stream_url"];
				baseUrl = d["base_url"];
				basePath = d["base_path"];

				string[] urlParts = streamUrl.Split('/');
				if (urlParts.Length < 4)
				{
					throw new LastException("LastFM.ConnectProc: Invalid streaming url!");
				}
				string[] hostParts = urlParts[2].Split(':');
				int port = 80;
				if (hostParts.Length >= 2)
				{
					port = int.Parse(hostParts[1]);
				}

				sc = new SocketConnection(hostParts[0], port);
				sc.Connect();
				sc.Send("GET /" + string.Join("/", urlParts, 3, urlParts.Length - 3) + " HTTP/1.0\r\n");
				sc.Send("Host: " + hostParts[0] + "\r\n");
				sc.Send("\r\n");
				//get response
				List<string> header = new List<string>();
				string s;
				// Header lines are read up to the blank line that ends them; only the first one,
				// the status line, is checked.
				do
				{
					s = sc.ReadLine();
					if (s.Length > 0)
					{
						header.Add(s);
					}
				} while (s.Length > 0);
				if (header[0].IndexOf("OK") == -1)
				{
					throw new LastException("LastFM.ConnectProc: Bad streaming server response!");
				}

				State = LastFMState.Buffering;

				//get streaming
				while (!quit)
				{
					int size = sc.Read(streamingBuffer, streamingBuffer.Length, 0);
					if (size == 0)
					{
						throw new LastException("LastFM.ConnectProc: Streaming server closed the connection!");
					}
					int put = 0;
					// Put may take fewer bytes than offered when the buffer is full, so the rest
					// is retried every 10 ms from the advanced offset until it fits or quit is
					// set.
					while (put < size && !quit)
					{
						int putted = ringbuffer.Put(streamingBuffer, put, size - put);
						if (putted == 0)
						{
							Thread.Sleep(10);
						}
						put += putted;
					}
				}
			}
			catch (LastException e)
			{
				Error(e.Text);
				State = LastFMState.Error;
			}
			catch (Exception e)
			{
				Error("LastFM.ConnectProc: " + e.Message);
				State = LastFMState.Error;
			}
			finally
			{
				if (sc != null)
				{
					sc.Close();
				}
			}
		}

		/// <summary>
		/// Runs on the playing thread and switches between Playing and Buffering with hysteresis:
		/// play starts above 95 percent (at least 30720 of 32000 bytes, given the integer percent)
		/// and buffering resumes below 10 percent (under 3200 bytes). In other states the loop does
		/// nothing until quit.
		/// </summary>
		private void PlayingProc()
		{
			try
			{
				Mp3Playa.Init();
				while (!quit)
				{
					if (state == LastFMState.Playing)
					{
						int gotted = ringbuffer.Get(playingBuffer);
						if (gotted > 0)
						{
							Mp3Playa.Enqueue(playingBuffer, gotted);
							if (!quit && state == LastFMState.Playing)
							{
								// Re-setting Playing after each chunk gives onState listeners a
								// fresh notification as the load changes.
								State = LastFMState.Playing;
							}
						}
						if (ringbuffer.Load < 10 && !quit && state == LastFMState.Playing)
						{
							State = LastFMState.Buffering;
						}
					}
					else if (state == LastFMState.Buffering)
					{
						if (ringbuffer.Load > 95)
						{
							if (!quit)
							{
								State = LastFMState.Playing;
							}
						}
						else
						{
							if (!quit)
							{
								State = LastFMState.Buffering;
							}
							Thread.Sleep(10);
						}
					}
				}
			}
			catch (LastException l)
			{
				Error(l.Text);
				State = LastFMState.Error;
			}
			catch (Exception e)
			{
				Error("LastFM.PlayingProc: " + e.Message);
				State = LastFMState.Error;
			}
			finally
			{
				Mp3Playa.Close();
			}
		}

		/// <summary>
		/// Sends the command on a pool thread; errors from the request go to onError, not back to
		/// the caller.
		/// </summary>
		public void Command(string cmd)
		{
			try
			{
				if (state == LastFMState.Connected || state == LastFMState.Playing || state == LastFMState.Buffering)
				{
					ThreadPool.QueueUserWorkItem(CommandProc, cmd);
				}
			}
			catch (LastException e)
			{
				throw e;
			}
			catch (Exception e)
			{
				throw new LastException("LastFM.Command: " + e.Message);
			}
		}

		private void CommandProc(object state)
		{
			try
			{
				string cmd = state as string;
				if (cmd == null)
				{
					return;
				}
				// port here is the class-level port string, not the stream port parsed in
				// StreamingProc.
				HttpClient hc = new HttpClient(baseUrl, port);
				hc.Req(basePath + "/control.php?command=" + cmd + "&session=" + session);
			}
			catch (LastException e)
			{
				Error(e.Text);
			}
			catch (Exception e)
			{
				Error("CommandProc: " + e.Message);
			}
		}

		/// <summary>
		/// Runs the request synchronously and returns the parsed reply, or null when the state is
		/// neither Connected nor Playing.
		/// </summary>
		public Dictionary<string, string> ChangeStation(string url)
		{
			try
			{
				if (state == LastFMState.Connected || state == LastFMState.Playing)
				{
					HttpClient hc = new HttpClient(baseUrl, port);
					hc.Req(basePath + "/adjust.php?session=" + session + "&url=" + url);
					return ParseResponse(hc.Response);
				}
				return null;
			}
			catch (LastException e)
			{
				throw e;
			}
			catch (Exception e)
			{
				throw new LastException("LastFM.ChangeStation: " + e.Message);
			}
		}

		public void GetMetadata()
		{
			try
			{
				if (state == LastFMState.Connected || state == LastFMState.Playing)
				{
					ThreadPool.QueueUserWorkItem(GetMetadataProc);
				}
			}
			catch (LastException e)
			{
				throw e;
			}
			catch (Exception e)
			{
				throw new LastException("LastFM.GetMetadata: " + e.Message);
			}
		}

		/// <summary>
		/// Reports metadata when streaming is false, or when it is true and artist, track and
		/// trackduration are present; absent fields become empty strings and other replies are
		/// dropped silently.
		/// </summary>
		private void GetMetadataProc(object state)
		{
			try
			{
				HttpClient hc = new HttpClient(baseUrl, port);
				hc.Req(basePath + "/np.php?session=" + session);
				Dictionary<string, string> d = ParseResponse(hc.Response);
				if (d.ContainsKey("streaming"))
				{
					if (d["streaming"] == "false" ||
							(d["streaming"] == "true" && d.ContainsKey("artist") && d.ContainsKey("track") && d.ContainsKey("trackduration")))
					{
						Metadata data = new Metadata();
						data.Artist = d.ContainsKey("artist") ? d["artist"] : "";
						data.Track = d.ContainsKey("track") ? d["track"] : "";
						data.TrackDuration = d.ContainsKey("trackduration") ? d["trackduration"] : "";
						data.Album = d.ContainsKey("album") ? d["album"] : "";
						data.AlbumUrl = d.ContainsKey("album_url") ? d["album_url"] : "";
						MetadataHandler(data);
					}
				}
			}
			catch (LastException e)
			{
				Error(e.Text);
			}
			catch (Exception e)
			{
				Error("GetMetadataProc: " + e.Message);
			}
		}

		public string StateToString(LastFMState state)
		{
			switch (state)
			{
				case LastFMState.Disconnected:
					return "Disconnected.";
				case LastFMState.Connecting:
					return "Connecting...";
				case LastFMState.Connected:
					return "Connected.";
				case LastFMState.Buffering:
					return string.Format("Buffering: {0}%...", ringbuffer.Load);
				case LastFMState.Playing:
					return string.Format("Playing. Buffer load: {0}%", ringbuffer.Load);
				case LastFMState.Disconnecting:
					return "Disconnecting...";
				case LastFMState.Error:
					return "Error!";
				default:
					break;
			}
			return "Unknown state.";
		}

		/// <summary>
		/// The volume passes unchanged to the native player, and only in Connected or Playing.
		/// </summary>
		public void SetVolume(int volume)
		{
			try
			{
				if (state == LastFMState.Connected || state == LastFMState.Playing)
				{
					Mp3Playa.Volume(volume);
				}
			}
			catch (LastException e)
			{
				throw e;
			}
			catch (Exception e)
			{
				throw new LastException("LastFM.SetVolume: " + e.Message);
			}
		}

		/// <summary>
		/// Turns key=value lines into a dictionary. Lines without = are skipped and the first
		/// occurrence of a key wins. Values may contain =: url=a=b splits into three parts, so the
		/// value is rebuilt as everything after the first =, giving a=b.
		/// </summary>
		private Dictionary<string, string> ParseResponse(List<string> list)
		{
			try
			{
				Dictionary<string, string> d = new Dictionary<string, string>();
				foreach (string s in list)
				{
					string[] ss = s.Split('=');
					if (ss.Length >= 2 && !d.ContainsKey(ss[0]))
					{
						if (ss.Length > 2)
						{
							ss[1] = s.Substring(ss[0].Length + 1);
						}
						d.Add(ss[0], ss[1]);
					}
				}
				return d;
			}
			catch (Exception e)
			{
				throw new LastException("LastFM.ParseResponse: " + e.Message);
			}
		}
	}
}
