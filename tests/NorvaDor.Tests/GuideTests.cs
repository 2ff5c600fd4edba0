using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Stubs;
using Xunit;

namespace NorvaDor.Tests
{
	/// <summary>Guiding through the running program: moves, calibration, lock-on, centring, manual mode.</summary>
	[Collection("program")]
	public class GuideTests
	{
		readonly ProgramFixture app;
		main Main { get { return app.Main; } }

		public GuideTests(ProgramFixture app)
		{
			this.app = app;
			app.Idle();
		}

		/// <summary>Opens the link of that kind (the serial unit on a line of the test's own).</summary>
		void link(int which, SerialLine line)
		{
			// The old port object is kept so the wait below can tell when the menu click has put a
			// new GenericPort in place. The click runs after the menu closes, and if the previous
			// link was already of this kind, IOtype alone would match at once.
			GenericPort old = Main.port;
			// The menu's click comes after the menu closes.
			app.Do(delegate { ((ToolStripMenuItem)Main.MainMenuStrip.Items[1]).DropDownItems[which].PerformClick(); });
			Assert.True(ProgramFixture.Wait(() => Main.port != old && Main.S.current.IOtype == which, 10000));
			// Only the serial kind is opened here on the test's own line. For HID and ASCOM the
			// test just waits for the port to report open.
			if (which == (int)GenericPort.Which.COM) app.Do(delegate { Main.port_open(line.Port); });
			Assert.True(ProgramFixture.Wait(() => Main.port.isOpen, 10000));
		}

		/// <summary>
		/// Absolute distance between two coordinates, checked with InRange from 0 up to a
		/// tolerance.
		/// </summary>
		static double near(double a, double b) { return Math.Abs(a - b); }

		[Fact]
		public void Move_buttons_latch_a_direction_and_acceleration_doubles_it()
		{
			link((int)GenericPort.Which.HID, null);
			app.Call(Main, "menuCMDMON_Click", Main, EventArgs.Empty);
			Rig.DriftX = Rig.DriftY = 0;
			double x = Rig.X;
			// Pressing West latches the direction: the button turns DarkRed and the mount keeps
			// moving until MouseUp. Held for 500 ms with drift off, this gives 4 to 7 px of Rig.X.
			Main.moveC_MouseDown(Main.West, null);
			Assert.True(ProgramFixture.Wait(() => app.Get(() => Main.West.BackColor) == Color.DarkRed, 2000));
			Thread.Sleep(500);
			Main.moveC_MouseUp(Main.West, null);
			Assert.InRange(Rig.X - x, 4, 7);
			Assert.True(ProgramFixture.Wait(() => app.Get(() => Main.West.BackColor) == Color.DimGray, 2000));

			// With acceleration on, the same 500 ms press East moves about twice as far (8 to 13
			// px), with X going the other way.
			Main.accel_Click(Main.accel, EventArgs.Empty);
			Assert.True(Unit.Accel);
			x = Rig.X;
			Main.moveC_MouseDown(Main.East, null);
			Thread.Sleep(500);
			Main.moveC_MouseUp(Main.East, null);
			Assert.InRange(x - Rig.X, 8, 13);
			Main.accel_Click(Main.accel, EventArgs.Empty);
			Assert.False(Unit.Accel);
			// The command monitor opened at the start records what these presses and toggles sent,
			// and at least six entries are expected.
			Assert.True(ProgramFixture.Wait(() => app.Get(() => Main.CMDMON.Count) >= 6, 2000));
		}

		[Theory]
		[InlineData((int)GenericPort.Which.HID)]
		[InlineData((int)GenericPort.Which.COM)]
		[InlineData((int)GenericPort.Which.ASCOM)]
		public void Calibration_learns_the_directions_then_lock_on_holds_the_star(int which)
		{
			// The line is made for every case, though only the COM case opens it. Number 8 keeps
			// its port name apart from the lines LinkTests makes.
			using (SerialLine line = new SerialLine(8, true))
			{
				link(which, line);
				app.Camera();
				// A steady drift on both axes gives calibration and guiding something to correct.
				Rig.DriftX = 0.3;
				Rig.DriftY = 0.1;
				app.Do(delegate { Main.video.CaptureForm_DoubleClick(this, EventArgs.Empty); });
				if (!Main.S.ControlLog) app.Call(Main, "menuCtrlLog_Click", Main, EventArgs.Empty);
				// A fresh rates object leaves no saved speeds, so Leanning_Click runs a full
				// calibration instead of offering saved ones.
				Main.S.current.myrates = new rates();
				app.Do(delegate { Main.LeanningClear(); Main.Leanning_Click(this, EventArgs.Empty); });

				// The shown message texts go into the failure text, so a refused calibration shows
				// why.
				Assert.True(ProgramFixture.Wait(() => Main.leaned && Main.lockon, 120000), string.Join("|", app.Messages));
				string[] arrows = Array.ConvertAll(new Control[] { Main.West, Main.East, Main.North, Main.South }, c => app.Get(() => c.Text));
				// The button labels are rewritten from the learned directions; these arrows are
				// what this rig's axes give.
				Assert.Equal(new[] { "→", "←", "↓", "↑" }, arrows);
				Assert.Equal(0.8, Main.S.current.myrates.scale, 6);

				// The rig drifts, guiding keeps the star on the lock point.
				Thread.Sleep(8000);
				position p = Main.video.P.getaverage(Main.S, 1, 0);
				// The offset from the lock point is multiplied by video.scale before it is held to
				// 1.5.
				Assert.InRange(near(p.p.x, Main.CenterPoint.x) * Main.video.scale, 0, 1.5);
				Assert.InRange(near(p.p.y, Main.CenterPoint.y) * Main.video.scale, 0, 1.5);
				Assert.True(Main.Control.Count > 0);
				// Lock_ON_Click toggles lock-on off. The control log and the HID link are then put
				// back for the tests that follow.
				app.Do(delegate { Main.Lock_ON_Click(this, EventArgs.Empty); });
				Assert.False(Main.lockon);
				app.Call(Main, "menuCtrlLog_Click", Main, EventArgs.Empty);
				link((int)GenericPort.Which.HID, null);
			}
		}

		[Fact]
		public void Saved_calibration_is_offered_after_a_restart_and_only_checked()
		{
			// A saved calibration with one pair of directions moving X each way and one pair
			// moving Y, written to the settings that the restart saves and reloads.
			rates r = Main.S.current.myrates = new rates();
			r.Xspeed = new[] { 0.01, -0.01, 0, 0 };
			r.Yspeed = new[] { 0, 0, 0.01, -0.01 };
			r.scale = 0.8;
			r.scopeRange = 0.25;
			app.Restart();
			link((int)GenericPort.Which.HID, null);
			// DarkOrange on the Leanning button shows a saved calibration is on offer after the
			// restart.
			Assert.Equal(Color.DarkOrange, app.Get(() => Main.GetBackColor("Leanning")));
			app.Camera();
			app.Do(delegate { Main.video.CaptureForm_DoubleClick(this, EventArgs.Empty); });
			app.Do(delegate { Main.Leanning_Click(this, EventArgs.Empty); });
			// load_CAL shows the saved speeds were taken. They are only checked, so lock-on is
			// given 30 s instead of the 120 s a full calibration gets.
			Assert.True(Main.load_CAL);
			Assert.True(ProgramFixture.Wait(() => Main.leaned && Main.lockon, 30000));
			Assert.Equal(0.01, Main.LEAN[0].B.Xspeed, 6);
		}

		[Fact]
		public void Centering_puts_the_scope_on_the_brightest_star()
		{
			app.Camera();
			// The scope is moved away from the star first, so centring has to bring it back.
			app.Do(delegate { Main.video.move_scope(150, 120); });
			// The star is expected at (320, 240) shifted by the mount's offsets.
			Point star = new Point((int)(320 + Rig.X), (int)(240 + Rig.Y));
			app.Do(delegate { Main.Centering_Click(this, EventArgs.Empty); });
			Point scope = app.Get(() => Main.video.ScopeCenter);
			Assert.InRange(near(scope.X, star.X), 0, 3);
			Assert.InRange(near(scope.Y, star.Y), 0, 3);
		}

		[Fact]
		public void Manual_mode_follows_the_star_and_holds_the_scope()
		{
			app.Camera();
			app.Do(delegate { Main.manual_Click(this, EventArgs.Empty); });
			Assert.True(Main.tracking);
			Assert.Equal(Color.DarkRed, app.Get(() => Main.GetBackColor("manual")));
			Point scope = app.Get(() => Main.video.ScopeCenter);
			// In manual mode a left drag must leave the scope centre where it was.
			app.Call(Main.video, "CaptureForm_MouseMove", Main.video, new MouseEventArgs(MouseButtons.Left, 0, 10, 10, 0));
			Assert.Equal(scope, app.Get(() => Main.video.ScopeCenter));
			app.Do(delegate { Main.manual_Click(this, EventArgs.Empty); });
			Assert.False(Main.tracking);
		}

		[Fact]
		public void A_command_that_finds_the_link_closed_opens_it_again()
		{
			link((int)GenericPort.Which.HID, null);
			// Closing the port without the program's knowledge makes the next send fail. The wait
			// then checks that the failed send leads to the link reopening within 5 s.
			Main.port.close_port();
			Assert.False(Main.ctrl.send("CHECK", 0));
			Assert.True(ProgramFixture.Wait(() => Main.port.isOpen, 5000));
		}
	}
}
