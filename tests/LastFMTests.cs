/*
 * Tests LastFM against a local radio server script. One RadioServer per test class starts the
 * script on a free port and sets environment variables before any test builds its LastFM. Each
 * test gets a new LastFM whose callbacks record states, errors and metadata. Tests wait on these
 * with Until, which polls rather than sleeping for a fixed time. The player log is emptied for
 * each test, so assertions see only that test's commands.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace LastFMPPC.Tests
{
	// Starts stubs/radio_server.py on a free port and points LastFM and the stand-in player's log at it.
	public class RadioServer : IDisposable
	{
		public readonly string Log = Path.GetTempFileName();
		private Process process;
		private ProcessStartInfo start;
		private int port;

		public RadioServer()
		{
			// Port 0 lets the OS pick a free port. The listener is stopped at once so the script
			// can bind that port.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			string root = AppDomain.CurrentDomain.BaseDirectory;
			while (!Directory.Exists(Path.Combine(root, "stubs")))
			{
				// BaseDirectory ends with a separator, and GetDirectoryName would then return the
				// same folder. Trimming it lets each pass climb one level until a folder holding
				// stubs appears.
				root = Path.GetDirectoryName(root.TrimEnd('/'));
			}
			start = new ProcessStartInfo("python3", "stubs/radio_server.py --port " + port + " --user alice --password secret stubs/music");
			start.WorkingDirectory = root;
			start.UseShellExecute = false;
			Environment.SetEnvironmentVariable("LASTFM_HOST", "localhost");
			Environment.SetEnvironmentVariable("LASTFM_PORT", port.ToString());
			Environment.SetEnvironmentVariable("MP3PLAYA_LOG", Log);
			Start();
		}

		// Stopping the server closes every stream; it comes back on the same port.
		public void Restart()
		{
			process.Kill();
			process.WaitForExit();
			Start();
		}

		private void Start()
		{
			process = Process.Start(start);
			// Returns only once the port accepts a connection, so no test starts before the server
			// is listening.
			LastFMTests.Until(delegate
			{
				try
				{
					new TcpClient("localhost", port).Close();
					return true;
				}
				catch (SocketException)
				{
					return false;
				}
			});
		}

		public void Dispose()
		{
			process.Kill();
		}
	}

	public class LastFMTests : IClassFixture<RadioServer>, IDisposable
	{
		private RadioServer server;
		private LastFM lastFM;
		private List<LastFMState> states = new List<LastFMState>();
		private List<string> errors = new List<string>();
		private Metadata metadata = null;

		public LastFMTests(RadioServer server)
		{
			this.server = server;
			File.WriteAllText(server.Log, "");
			// The states list is locked because the test thread reads it while callbacks add to
			// it.
			lastFM = new LastFM(delegate(LastFMState state) { lock (states) states.Add(state); }, errors.Add, delegate(Metadata m) { metadata = m; });
		}

		public void Dispose()
		{
			lastFM.Dispose();
		}

		public static void Until(Func<bool> condition)
		{
			// Polls up to 100 times, 100 ms apart, for about ten seconds. The final check makes a
			// condition that never holds fail the test.
			for (int i = 0; i < 100 && !condition(); i++)
			{
				Thread.Sleep(100);
			}
			Assert.True(condition());
		}

		private void Connect(string password)
		{
			byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(password));
			lastFM.Connect("alice", BitConverter.ToString(hash).Replace("-", "").ToLower());
		}

		private void Play()
		{
			Connect("secret");
			Until(() => lastFM.LastFMState == LastFMState.Playing);
		}

		private Metadata NowPlaying()
		{
			// Cleared first so that only a callback after this request ends the wait.
			metadata = null;
			lastFM.GetMetadata();
			Until(() => metadata != null);
			return metadata;
		}

		[Fact]
		public void SignInGoesToPlayingAndFeedsThePlayer()
		{
			Play();
			Until(() => File.ReadAllText(server.Log).Contains("enqueue 4000"));
			lock (states)
			{
				// Distinct keeps the first occurrences in order, so repeated states collapse and
				// only the order in which each state was entered is checked.
				Assert.Equal(new[] { LastFMState.Connecting, LastFMState.Connected, LastFMState.Buffering, LastFMState.Playing }, states.Distinct().ToArray());
			}
			Assert.Empty(errors);
		}

		[Fact]
		public void StreamClosedByTheServerEndsInError()
		{
			Play();
			// Killing the server drops the open stream while LastFM is playing.
			server.Restart();
			Until(() => lastFM.LastFMState == LastFMState.Error);
			Assert.Contains("LastFM.ConnectProc: Streaming server closed the connection!", errors);
		}

		[Fact]
		public void WrongPasswordEndsInError()
		{
			Connect("wrong");
			Until(() => lastFM.LastFMState == LastFMState.Error);
			Assert.Equal(new[] { "LastFM.ConnectProc: Invalid username or password!" }, errors);
		}

		[Fact]
		public void NowPlayingIsTheFirstClip()
		{
			Play();
			Metadata m = NowPlaying();
			Assert.Equal(new[] { "Quietude", "First Silence", "Rests", "20" }, new[] { m.Artist, m.Track, m.Album, m.TrackDuration });
		}

		[Fact]
		public void SkipMovesToTheNextClip()
		{
			Play();
			lastFM.Command("skip");
			// Polled, because metadata fetched right after the skip may still name the previous
			// clip.
			Until(() => NowPlaying().Track == "Second Silence");
		}

		[Fact]
		public void ChangeStationTunesToTheArtist()
		{
			Play();
			Assert.Equal("Stillness Radio", lastFM.ChangeStation("lastfm://artist/Stillness/similarartists")["stationname"]);
			Assert.Equal("Stillness", NowPlaying().Artist);
			Assert.Equal("FAILED", lastFM.ChangeStation("lastfm://artist/Nobody/similarartists")["response"]);
		}

		[Fact]
		public void VolumeReachesThePlayer()
		{
			Play();
			lastFM.SetVolume(42);
			// The log is read right after the call, without Until.
			Assert.Contains("volume 42\n", File.ReadAllText(server.Log));
		}

		[Fact]
		public void HttpClientThrowsOnAReplyThatIsNot200AndOnAClosedPort()
		{
			string port = Environment.GetEnvironmentVariable("LASTFM_PORT");
			LastException e = Assert.Throws<LastException>(() => new HttpClient("localhost", port).Req("/unknown-session"));
			Assert.Equal("HttpClient.Req: HTTP/1.0 403 Forbidden", e.Text);
			// Nothing listens on port 1, so the connect failure itself must come back with the
			// same prefix.
			e = Assert.Throws<LastException>(() => new HttpClient("localhost", "1").Req("/"));
			Assert.StartsWith("HttpClient.Req: ", e.Text);
		}

		[Fact]
		public void DisposeDisconnectsAndClosesThePlayer()
		{
			Play();
			lastFM.Dispose();
			Assert.Equal(LastFMState.Disconnected, lastFM.LastFMState);
			Assert.EndsWith("close\n", File.ReadAllText(server.Log));
		}
	}
}
