/*
 * Builds the player window, keeps at most one LastFM session and routes button, slider and timer
 * events to it. Connect disposes any earlier session, hashes the password and starts a new session
 * with three callbacks. Until then, every handler that needs a session does nothing when it is
 * null. Callback results are posted to the form's thread before they touch controls, and closing
 * the form disposes the session.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace LastFMPPC
{
	public class MainForm : Form
	{
		private UserInfo userInfo = new UserInfo();
		private LastFM lastFM = null;
		private FlowLayoutPanel panel = new FlowLayoutPanel();
		private TextBox username = new TextBox();
		private TextBox password = new TextBox();
		private TextBox station = new TextBox();
		private Label message = new Label();
		private Label status = new Label();
		private Label nowPlaying = new Label();
		private TrackBar volume = new TrackBar();
		private Timer timer = new Timer();

		public MainForm()
		{
			Text = "LastFMPPC";
			Width = 480;
			Height = 340;
			panel.Dock = DockStyle.Fill;
			Controls.Add(panel);
			password.PasswordChar = '*';
			station.Width = 300;
			status.Width = message.Width = nowPlaying.Width = 440;
			nowPlaying.Height = 40;
			volume.Maximum = 100;
			volume.Value = 100;
			volume.Width = 440;
			// The TrackBar minimum stays at its default of 0, so the volumes sent run from 0 to
			// 100.
			volume.ValueChanged += delegate
			{
				if (lastFM != null)
				{
					lastFM.SetVolume(volume.Value);
				}
			};
			Add(new Label(), "User:", false);
			Add(username, "", false);
			Add(new Label(), "Password:", false);
			Add(password, "", false);
			Add(new Button(), "Connect", true).Click += Connect;
			Add(status, "Disconnected.", true);
			Add(nowPlaying, "", true);
			Add(station, "lastfm://artist/NAME/similarartists", false);
			Add(new Button(), "Tune", true).Click += Tune;
			Add(message, "", true);
			foreach (string cmd in new string[] { "skip", "love", "ban" })
			{
				// Each pass makes its own copy, because in older C# every closure shares one
				// foreach variable and every button would send "ban".
				string command = cmd;
				// The labels become Skip, Love and Ban. Only Ban breaks the row, so the three
				// buttons sit together.
				Add(new Button(), cmd.Substring(0, 1).ToUpper() + cmd.Substring(1), cmd == "ban").Click += delegate
				{
					if (lastFM != null)
					{
						lastFM.Command(command);
					}
				};
			}
			Add(volume, "", true);
			// Every 5000 ms the session is asked for metadata, and the answer comes back through
			// OnMetadata.
			timer.Interval = 5000;
			timer.Tick += delegate
			{
				if (lastFM != null)
				{
					lastFM.GetMetadata();
				}
			};
			timer.Start();
			FormClosing += delegate
			{
				if (lastFM != null)
				{
					lastFM.Dispose();
				}
			};
		}

		private Control Add(Control control, string text, bool flowBreak)
		{
			control.Text = text;
			panel.Controls.Add(control);
			panel.SetFlowBreak(control, flowBreak);
			return control;
		}

		private void Connect(object sender, EventArgs e)
		{
			if (lastFM != null)
			{
				lastFM.Dispose();
			}
			message.Text = "";
			userInfo.username = username.Text;
			userInfo.password = password.Text;
			byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(userInfo.password));
			lastFM = new LastFM(OnState, OnError, OnMetadata);
			// BitConverter gives hex pairs joined by dashes, so removing the dashes and lowering
			// the case leaves 32 lowercase hex digits.
			lastFM.Connect(userInfo.username, BitConverter.ToString(hash).Replace("-", "").ToLower());
		}

		private void Tune(object sender, EventArgs e)
		{
			try
			{
				Dictionary<string, string> d = lastFM == null ? null : lastFM.ChangeStation(station.Text);
				if (d != null)
				{
					// A reply with "stationname" shows that value. Otherwise the "error" entry is
					// shown.
					message.Text = d.ContainsKey("stationname") ? d["stationname"] : d["error"];
				}
			}
			catch (LastException l)
			{
				message.Text = l.Text;
			}
		}

		private void OnState(LastFMState state)
		{
			// BeginInvoke queues the update on the thread that owns the form, because controls may
			// only be changed there.
			BeginInvoke(new VoidInvoker(delegate
			{
				status.Text = lastFM.StateToString(state);
			}));
		}

		private void OnError(string text)
		{
			BeginInvoke(new VoidInvoker(delegate
			{
				message.Text = text;
			}));
		}

		private void OnMetadata(Metadata metadata)
		{
			BeginInvoke(new VoidInvoker(delegate
			{
				nowPlaying.Text = metadata.Artist + " - " + metadata.Track + " (" + metadata.Album + ") " + metadata.TrackDuration + " s";
			}));
		}
	}
}
