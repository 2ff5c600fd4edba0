/*
 * Tests drive the program's remote control over a loopback TCP socket, checking the text answer to
 * each command and what it changes in the running program, then cover exposure sequences and the
 * camera settings tool. Client writes ASCII commands and gathers replies until the command's name
 * followed by ACCEPTED or REJECTED arrives. The session helper wraps one client and then waits for
 * the program to drop its side. All tests share one program through ProgramFixture in the
 * "program" collection, and the constructor first brings it to idle; two tests restore the
 * settings they change in finally blocks.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Stubs;
using Xunit;

namespace NorvaDor.Tests
{
	/// <summary>A client of the remote control on 127.0.0.1.</summary>
	sealed class Client : IDisposable
	{
		readonly TcpClient tcp = new TcpClient();
		readonly NetworkStream stream;

		public Client(int port)
		{
			tcp.Connect(IPAddress.Loopback, port);
			stream = tcp.GetStream();
			// A read waiting longer than 10 s throws IOException, which Read turns into "", so a
			// silent program cannot block a test forever.
			stream.ReadTimeout = 10000;
		}

		/// <summary>The next answer; "" when the program ended the session.</summary>
		public string Read()
		{
			try
			{
				// One read may hold part of an answer or several answers, so Say joins reads.
				byte[] answer = new byte[256];
				// n is 0 once the program closes the connection, giving "" just like a timeout.
				int n = stream.Read(answer, 0, answer.Length);
				return Encoding.ASCII.GetString(answer, 0, n);
			}
			catch (System.IO.IOException) { return ""; }
		}

		/// <summary>All that the program said in this session.</summary>
		public string Heard = "";

		/// <summary>Sends a command and gives its answer (what the program says on after it too).</summary>
		public string Say(string command)
		{
			byte[] b = Encoding.ASCII.GetBytes(command);
			// If the program has already closed the connection, nothing is read.
			try { stream.Write(b, 0, b.Length); }
			catch (System.IO.IOException) { return ""; }
			// The name is the first word: "SEARCH 2" waits for "SEARCH ACCEPTED." or "SEARCH
			// REJECTED.".
			string name = command.Split(' ')[0], got = "";
			while (!got.Contains(name + " ACCEPTED.") && !got.Contains(name + " REJECTED."))
			{
				string more = Read();
				if (more == "") break;
				got += more;
			}
			Heard += got;
			// Text heard before the answer, such as "LOCKON SUCCESS.", stays in Heard but is cut
			// from the return value; with no "name " found, everything read is returned.
			int at = got.IndexOf(name + " ");
			return at < 0 ? got : got.Substring(at);
		}

		public void Dispose()
		{
			tcp.Close();
		}
	}

	/// <summary>The remote control, the exposure sequences and the camera settings tool.</summary>
	[Collection("program")]
	public class RemoteTests
	{
		readonly ProgramFixture app;
		main Main { get { return app.Main; } }

		public RemoteTests(ProgramFixture app)
		{
			this.app = app;
			app.Idle();
		}

		/// <summary>A client session; afterwards the program's end of it (six silent seconds).</summary>
		void session(Action<Client> use)
		{
			// Closing the client is not enough; the wait of up to 9 s covers the program's
			// six-second silence limit before Remote_Connection drops.
			using (Client c = new Client(app.Port)) use(c);
			Assert.True(ProgramFixture.Wait(() => !Main.remote.Remote_Connection, 9000));
		}

		string remote_label()
		{
			// labelRemote is a non-public field, so it is read by reflection.
			return app.Get(() => ((ToolStripItem)typeof(main).GetField("labelRemote", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Main)).Text);
		}

		[Fact]
		public void Commands_are_accepted_or_rejected_and_a_silent_session_ends()
		{
			app.Camera();
			// With drift at zero, the X change checked below comes only from the RA move.
			Rig.DriftX = Rig.DriftY = 0;
			session(c =>
			{
				Assert.Equal("HEARTBEAT ACCEPTED.", c.Say("HEARTBEAT"));
				Assert.True(ProgramFixture.Wait(() => remote_label() == "Remote: connected", 3000));
				Assert.Equal("FLY REJECTED.", c.Say("FLY"));
				Assert.Equal("WHAT'SUP ACCEPTED. IDLE EXPOSE_IDLE", c.Say("WHAT'SUP"));

				double x = Rig.X;
				Assert.Equal("RA+DOWN ACCEPTED.", c.Say("RA+DOWN"));
				// About 300 ms between start and stop should move X by 2 to 5.
				Thread.Sleep(300);
				Assert.Equal("RA+UP ACCEPTED.", c.Say("RA+UP"));
				Assert.InRange(Rig.X - x, 2, 5);
				Assert.Equal("SEARCH ACCEPTED.", c.Say("SEARCH 2"));
				Assert.Equal("CENTERING ACCEPTED.", c.Say("CENTERING"));

				Assert.Equal("BYE ACCEPTED.", c.Say("BYE"));
				Assert.False(Main.port.isOpen);
				// Six seconds without a command end the session.
				Assert.Equal("", c.Read());
				Assert.True(ProgramFixture.Wait(() => remote_label() == "Remote: waiting", 3000));
			});
			// BYE closed the port, so it is reopened for the tests that follow.
			app.Do(delegate { Main.port_open(""); });
		}

		[Fact]
		public void Only_the_client_address_is_served()
		{
			Main.S.current.clientaddress = "127.0.0.2";
			try
			{
				session(c => Assert.Equal("", c.Say("HEARTBEAT")));
			}
			finally { Main.S.current.clientaddress = ""; }
		}

		[Fact]
		public void Calibration_driven_by_a_client_ends_locked_on()
		{
			app.Camera();
			app.Do(delegate { Main.video.CaptureForm_DoubleClick(this, EventArgs.Empty); Main.LeanningClear(); });
			session(c =>
			{
				Assert.Equal("CALIBRATE ACCEPTED.", c.Say("CALIBRATE"));
				// Polls every 2 s for up to 40 rounds; each HEARTBEAT keeps the session alive and
				// gathers messages into Heard.
				for (int i = 0; i < 40 && !c.Heard.Contains("LOCKON SUCCESS."); i++)
				{
					Thread.Sleep(2000);
					c.Say("HEARTBEAT");
				}
				Assert.Contains("LOCKON SUCCESS.", c.Heard);
				Assert.Contains("WHAT'SUP ACCEPTED. LOCKON", c.Say("WHAT'SUP"));
				Assert.Equal("AUTO.GUIDE ACCEPTED.", c.Say("AUTO.GUIDE"));
				Assert.False(Main.lockon);
			});
		}

		[Fact]
		public void Reset_scales_the_RA_speeds_by_declination_and_pier_side()
		{
			app.Camera();
			rates r = Main.S.current.myrates = new rates();
			r.Xspeed = new[] { 0.01, -0.01, 0.001, -0.001 };
			r.Yspeed = new[] { 0.001, 0.001, 0.01, -0.01 };
			r.Xfreerun = 0.0002;
			r.scopeRange = 0.25;
			session(c =>
			{
				// Declination 60 halves the RA speeds (cos 60° = 0.5): 0.01 becomes 0.005 and
				// Xfreerun 0.0002 becomes 0.0001, while the Dec speed 0.01 stays.
				Assert.Equal("RESET ACCEPTED.", c.Say("RESET 60"));
				Assert.Equal(0.005, Main.LEAN[0].B.Xspeed, 9);
				Assert.Equal(0.01, Main.LEAN[2].B.Yspeed, 9);
				Assert.Equal(0.0001, Main.LEAN[4].B.Xspeed, 9);
				Assert.Equal(System.Drawing.Color.DarkOrange, app.Get(() => Main.GetBackColor("Leanning")));
				// TRUE reverses the RA sign, giving -0.005.
				Assert.Equal("RESET ACCEPTED.", c.Say("RESET 60 TRUE"));
				Assert.Equal(-0.005, Main.LEAN[0].B.Xspeed, 9);
				// 91 is out of range and NORTH is not a number, so both are rejected.
				Assert.Equal("RESET REJECTED.", c.Say("RESET 91"));
				Assert.Equal("RESET REJECTED.", c.Say("RESET NORTH"));
				// After this click RESET is rejected; the second click is made so later tests run
				// from the earlier state.
				app.Do(delegate { Main.manual_Click(this, EventArgs.Empty); });
				Assert.Equal("RESET REJECTED.", c.Say("RESET 30"));
				app.Do(delegate { Main.manual_Click(this, EventArgs.Empty); });
			});
		}

		void sequence(string addin, int count, int interval = 0)
		{
			Main.S.current.RELaddin = addin;
			Main.S.current.RELcount = count;
			Main.S.current.RELexposure = 1;
			Main.S.current.RELinterval = interval;
			// release_Click is called directly here, not through app.Do.
			Main.release_Click(this, EventArgs.Empty);
		}

		[Fact]
		public void Sequences_expose_through_the_addin_or_the_shutter_line_and_pause()
		{
			DateTime start = DateTime.Now;
			sequence("ShutterRelease.dll", 2);
			Assert.True(ProgramFixture.Wait(() => !Main.releaseThread.IsAlive, 10000));
			Assert.Equal(2, Main.REL.done);
			// Two one-second exposures take at least 2 s in all.
			Assert.True(DateTime.Now - start >= TimeSpan.FromSeconds(2));

			// Paused after the first exposure, the second waits.
			int releases = Unit.Releases;
			// An empty add-in exposes through the shutter line, and the 1 s interval leaves room
			// to pause after the first exposure.
			sequence("", 2, 1);
			Assert.True(ProgramFixture.Wait(() => Main.REL.done == 1, 5000));
			Main.pause_Click(this, EventArgs.Empty);
			Thread.Sleep(2000);
			Assert.Equal(1, Main.REL.done);
			Assert.False(Unit.Shutter);
			Main.pause_Click(this, EventArgs.Empty);
			Assert.True(ProgramFixture.Wait(() => !Main.releaseThread.IsAlive, 10000));
			Assert.Equal(2, Main.REL.done);
			// Exactly two shutter releases, none during the pause.
			Assert.Equal(releases + 2, Unit.Releases);
		}

		[Fact]
		public void Dithering_moves_the_lock_point_between_exposures()
		{
			app.Camera();
			rates r = Main.S.current.myrates = new rates();
			r.Xspeed = new[] { 0.01, -0.01, 0, 0 };
			r.Yspeed = new[] { 0, 0, 0.01, -0.01 };
			r.scopeRange = 0.25;
			// RESET 0 leaves the speeds unscaled, since cos 0 = 1.
			session(c => Assert.Equal("RESET ACCEPTED.", c.Say("RESET 0")));
			Main.leaned = true;
			Main.No_wait = true;
			app.Do(delegate { Main.Lock_on(true); });
			Main.S.current.ditherdiameter = 10;
			try
			{
				sequence("", 2);
				Assert.True(ProgramFixture.Wait(() => !Main.releaseThread.IsAlive, 70000));
				// Distance of the lock point from (100, 100), scaled by video.scale; it must be
				// nonzero and at most half the dither diameter of 10.
				double moved = Math.Sqrt(Math.Pow(Main.CenterPoint.x - 100, 2) + Math.Pow(Main.CenterPoint.y - 100, 2)) * Main.video.scale;
				Assert.InRange(moved, 0.0001, 5);
			}
			finally
			{
				Main.S.current.ditherdiameter = 0;
				app.Do(delegate { Main.Lock_on(false); });
			}
		}

		[Fact]
		public void Camera_tool_reads_the_camera_multiplier_through_the_controller()
		{
			app.Call(Main.video, "MTVtool_Click", "settings", EventArgs.Empty);
			// Register value 3, for example, gives a multiplier of 8.
			Assert.Equal(1 << DShow.Device.DsDevice.Registers[0], Main.video.get_multiplier());
		}
	}
}
