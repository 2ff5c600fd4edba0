using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace NorvaDor.Tests
{
	/// <summary>The start, the main window and the video monitor, through the running program.</summary>
	[Collection("program")]
	public class ProgramTests
	{
		readonly ProgramFixture app;
		public ProgramTests(ProgramFixture app) { this.app = app; }

		main Main { get { return app.Main; } }

		[Fact]
		public void Start_translates_the_window_and_opens_a_unit()
		{
			// The title is compared with the translation Language gives for the program name, not
			// with a literal.
			Assert.Equal(Language.get_string("α-SGRⅢ"), app.Get(() => Main.Text));
			Assert.Equal("Accel", app.Get(() => Main.accel.Text));
			Assert.Equal("Take dark frame", app.Get(() => Main.cmVideo.DropDownItems[3].Text));
			Assert.True(ProgramFixture.Wait(() => Main.port.isOpen, 10000));
			Assert.Equal(Stubs.Unit.HidPath, Main.S.current.COMport);
		}

		[Fact]
		public void Picking_the_camera_shows_the_star_with_its_cross_and_a_double_click_centres_it()
		{
			app.Camera();
			Assert.NotNull(app.Get(() => Main.CapturedPicBox.Image));
			Assert.Equal(640, Main.video.DScap.videoWidth);
			app.Do(delegate { Main.video.CaptureForm_DoubleClick(this, EventArgs.Empty); });
			// After the double click the averaged star position must come within 2 px of (100,
			// 100) inside 5 s.
			Assert.True(ProgramFixture.Wait(() =>
			{
				position p = Main.video.P.getaverage(Main.S, 1, 0);
				return Math.Abs(p.p.x - 100) < 2 && Math.Abs(p.p.y - 100) < 2;
			}, 5000));
		}

		[Fact]
		public void Without_a_camera_Metcalfe_points_wait_and_a_device_that_fails_leaves_none()
		{
			// An empty VIDEOname followed by a restart brings the program up with no camera.
			app.Do(delegate { Main.S.current.VIDEOname = ""; });
			app.Restart();
			Assert.Null(Main.video.DScap);
			app.Do(delegate { Main.video.mtcf.metcalfemode = 1; });
			// With metcalfemode 1 and no camera, P1_set must return without throwing; finally sets
			// the mode back to 0.
			try { app.Call(Main.video, "P1_set", Main.video, EventArgs.Empty); }
			finally { app.Do(delegate { Main.video.mtcf.metcalfemode = 0; }); }

			app.Do(delegate { Main.video.Video_start(new ToolStripMenuItem("gone")); });
			Assert.True(app.Said("Could not set up the filter graph.", 3000));
			Assert.Null(Main.video.DScap);
			app.Camera();
		}

		[Fact]
		public void Scope_follows_a_drag_and_the_wheel()
		{
			app.Camera();
			// The scope keeps its size while a calibration is kept.
			app.Do(Main.LeanningClear);
			Video video = Main.video;
			// The panel size is read from the private videoPanel field. A drag to a quarter of its
			// width and half its height gives a scope centre of (160, 240); 160 is a quarter of
			// the 640-pixel frame.
			Size panel = app.Get(() => ((Control)typeof(Video).GetField("videoPanel", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(video)).Size);
			app.Call(video, "CaptureForm_MouseMove", video, new MouseEventArgs(MouseButtons.Left, 0, panel.Width / 4, panel.Height / 2, 0));
			Assert.Equal(new Point(160, 240), app.Get(() => video.ScopeCenter));

			double range = video.scopeRange;
			// One wheel notch (delta 120) widens scopeRange by 0.0125, and the scope width follows
			// as 640 × scopeRange truncated. The opposite notch below puts it back.
			app.Call(video, "CaptureForm_MouseWheel", video, new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
			Assert.Equal(range + 0.0125, video.scopeRange, 6);
			Assert.Equal((int)(640 * video.scopeRange), video.ScopeSize.Width);
			app.Call(video, "CaptureForm_MouseWheel", video, new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120));
		}

		[Fact]
		public void Dark_frame_is_saved_and_takes_the_hot_pixels_away()
		{
			app.Camera();
			// Reads the red value at (37, 52), which is above 200 before the dark frame; each read
			// disposes its bitmap copy.
			Func<int> hot = () => { using (Bitmap b = Main.video.bitmap) return b.GetPixel(37, 52).R; };
			Assert.True(hot() > 200);
			// menuDark_Click writes the dark frame file into the settings folder, after which that
			// pixel falls under 20.
			app.Call(Main, "menuDark_Click", Main, EventArgs.Empty);
			Assert.True(File.Exists(Setting.xml_path() + Main.S.current.DarkImage));
			Assert.True(ProgramFixture.Wait(() => hot() < 20, 3000));
			// A frame with no dark frame saved is left as it is.
			Main.S.current.DarkImage = "";
			// get_holes rereads the dark frame setting; with the name empty, the bright pixel
			// comes back.
			app.Do(Main.get_holes);
			Assert.True(ProgramFixture.Wait(() => hot() > 200, 3000));
		}

		[Fact]
		public void Brightness_window_and_Metcalfe_dialog()
		{
			app.Camera();
			app.Call(Main.video, "brightness_Click", Main.video, EventArgs.Empty);
			// The window is looked up by name first, then by type.
			brightness bright = (brightness)app.Get(() => Application.OpenForms["brightness"] ?? FindForm<brightness>());
			Assert.True(ProgramFixture.Wait(() => bright.Red > 100, 3000));
			app.Call(Main.video, "brightness_Click", Main.video, EventArgs.Empty);

			MetcalfMethod dialog = null;
			// The dialog is made and driven on the UI thread; OK copies the minutes into the
			// video's Metcalfe interval.
			app.Do(delegate { dialog = new MetcalfMethod(Main, true); dialog.Show(); });
			app.Do(delegate
			{
				((NumericUpDown)dialog.Controls["minutes"]).Value = 7;
				((Button)dialog.Controls["ok"]).PerformClick();
			});
			Assert.Equal(7, Main.video.mtcf.Interval);
		}

		static T FindForm<T>() where T : Form
		{
			foreach (Form f in Application.OpenForms) if (f is T) return (T)f;
			return null;
		}

		[Fact]
		public void Settings_survive_a_restart()
		{
			app.Camera();
			// move_scope stores ScopeX, which the restart saves and loads again.
			app.Do(delegate { Main.video.move_scope(300, 200); });
			app.Restart();
			Assert.Equal(300, Main.S.current.ScopeX);
			app.Camera();
			Assert.Equal(new Point(300, 200), app.Get(() => Main.video.ScopeCenter));
		}

		[Fact]
		public void Voice_in_the_settings_speaks_the_alerts()
		{
			app.Do(delegate { Main.S.current.my_voice = "English"; Main.S.current.ditherdiameter = 5; });
			app.Restart();
			StringWriter said = new StringWriter();
			TextWriter error = Console.Error;
			// The voice output is expected on standard error, so it is captured through a
			// synchronized writer and restored in finally.
			Console.SetError(TextWriter.Synchronized(said));
			try
			{
				// Metcalfe guiding turned on while dithering is set gives an alert, spoken in English.
				app.Call(Main.video, "Mode_set", Main.video, EventArgs.Empty);
				Assert.True(ProgramFixture.Wait(() => said.ToString().Contains("[English] You got a Information."), 5000));
			}
			finally
			{
				Console.SetError(error);
				// Calling Mode_set a second time turns Metcalfe guiding off, and then the voice
				// and dither settings are cleared.
				app.Call(Main.video, "Mode_set", Main.video, EventArgs.Empty);
				app.Do(delegate { Main.my_voice = Main.S.current.my_voice = ""; Main.S.current.ditherdiameter = 0; });
			}
		}
	}

	/// <summary>The moving average of the star's positions.</summary>
	public class PositionTests
	{
		static position at(int second, double x, double dB)
		{
			// Each sample has x and y both equal to x, a time of the given second, and dB as its
			// brightness.
			return new position(new DateTime(2026, 1, 1, 0, 0, second), new point(x, x), dB);
		}

		[Fact]
		public void Keeps_the_newest_samples_in_time_order()
		{
			// Position holds 3 samples; while empty, getnew gives a negative x.
			Position P = new Position(3);
			Assert.True(P.getnew().p.x < 0);
			// Five adds into three slots keep 3, 4 and 5, oldest first.
			for (int i = 1; i <= 5; i++) P.add(at(i, i, 1));
			Assert.Equal(3, P.count);
			Assert.Equal(new double[] { 3, 4, 5 }, Array.ConvertAll(P.positions, o => o.p.x));
			Assert.Equal(5, P.getnew().p.x);
		}

		[Fact]
		public void Average_takes_the_newest_length_over_rate_and_leaves_out_missing_and_dim_stars()
		{
			Position P = new Position(4);
			P.add(at(1, 10, 1));
			P.add(new position(DateTime.Now, new point(-1, -1), 0));
			P.add(at(3, 30, 0.1));
			P.add(at(4, 40, 1));
			// With a floor of 0.5, the dim (0.1) and missing samples drop, leaving 10 and 40, mean
			// 25. With floor 0 only the missing one drops: (10+30+40)/3. Rate 2 takes the newest
			// 4/2 = 2 samples, 30 and 40, mean 35. Rate 4 with floor 2 leaves none and gives -1.
			Assert.Equal(25, P.getaverage(null, 1, 0.5).p.x, 6);
			Assert.Equal(80 / 3.0, P.getaverage(null, 1, 0).p.x, 6);
			Assert.Equal(35, P.getaverage(null, 2, 0).p.x, 6);
			Assert.Equal(-1, P.getaverage(null, 4, 2).p.x);
		}
	}
}
