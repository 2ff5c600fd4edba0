/*
 * Exercises the b_SGR add-in library against the DLLs in the addins folder next to the test
 * assembly. It covers the Telescope proxy pulse-guiding the simulated mount, an unbound proxy, the
 * release add-in and its saved settings, the DLL search by interface, the chooser, and the version
 * check. The class joins the "program" collection so that windows can be shown on the program's UI
 * thread. The assembly attribute below turns off parallel runs for every test class in the
 * assembly.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using b_SGR;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorvaDor.Tests
{
	/// <summary>
	/// The add-in interface library (b_SGR) with the add-in stand-ins. A window is shown on the
	/// program's UI thread, as the program would (Mono's forms keep to one UI thread).
	/// </summary>
	[Collection("program")]
	public class LibraryTests
	{
		readonly ProgramFixture app;
		public LibraryTests(ProgramFixture app) { this.app = app; }

		/// <summary>
		/// Add-in DLLs are looked for under the test assembly's own base directory.
		/// </summary>
		static string Addins { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "addins"); } }

		/// <summary>A proxy made after an older one was dropped, and the older one then finalized.</summary>
		static T newer_than_a_collected_one<T>(Func<T> make)
		{
			// The first proxy is made on a thread that ends at once, so nothing holds it.
			// Collecting and waiting for finalizers after the second proxy exists checks that
			// finalizing the older proxy does not break the newer one.
			Thread older = new Thread(delegate () { make(); });
			older.Start();
			older.Join();
			T newer = make();
			GC.Collect();
			GC.WaitForPendingFinalizers();
			return newer;
		}

		[Fact]
		public void Telescope_pulse_moves_the_simulated_mount_that_way()
		{
			Rig.DriftX = Rig.DriftY = 0;
			Telescope scope = newer_than_a_collected_one(() => new Telescope(Path.Combine(Addins, "ASCOMbridge.dll"), "Simulator.Telescope"));
			Assert.True(scope.has_telescope);
			scope.Connected = true;
			Assert.True(scope.Connected);

			double x = Rig.X, y = Rig.Y;
			scope.GuideDirections("guideWest");
			scope.PulseGuide(300);
			Assert.True(scope.IsPulseGuiding);
			Thread.Sleep(400);
			// The upper bound is 1.4 times the pixels a 300 ms pulse should give at the RA guide
			// rate (0.3 × rate × PixelsPerDegree). The lower bound is 1 px.
			Assert.InRange(Rig.X - x, 1.0, 1.4 * 0.3 * scope.GuideRateRightAscension * Rig.PixelsPerDegree);
			Assert.Equal(y, Rig.Y, 6);

			scope.GuideDirections("guideSouth");
			scope.PulseGuide(300);
			Thread.Sleep(400);
			Assert.True(Rig.Y < y - 1.0);
			// Keeps the proxy reachable to the end of the test, so a collection cannot finalize it
			// early.
			GC.KeepAlive(scope);
		}

		[Fact]
		public void Telescope_unbound_reads_flags_false_and_refuses_the_rest()
		{
			// A DLL with no telescope add-in in it leaves the proxy unbound.
			Telescope scope = new Telescope(Path.Combine(Addins, "ShutterRelease.dll"), "");
			Assert.False(scope.has_telescope);
			Assert.False(scope.CanPulseGuide);
			Assert.False(scope.Connected);
			// An unbound proxy throws a plain Exception whose message tells whether a property or
			// a method was missing.
			Assert.Equal("No Property", Assert.Throws<Exception>(() => scope.GuideRateDeclination).Message);
			Assert.Equal("No Method", Assert.Throws<Exception>(() => scope.GuideDirections("guideWest")).Message);
		}

		[Fact]
		public void Actualrelease_reaches_the_addin_and_keeps_its_settings()
		{
			// A unique parent name keeps each run's saved settings apart.
			string parent = "b-SGR-test-" + Guid.NewGuid().ToString("N");
			actualrelease rel = new actualrelease(parent);
			rel.path = Path.Combine(Addins, "ShutterRelease.dll");
			rel.connect = true;
			Assert.True(rel.connect);
			Assert.Equal(0, rel.filter);
			DateTime start = DateTime.Now;
			Assert.True(rel.release(1));
			// release(1) returns only after about a second; 950 ms leaves room for timer
			// granularity.
			Assert.True(DateTime.Now - start >= TimeSpan.FromMilliseconds(950));
			rel.filter = 3;
			rel.mylocation = new Point(10, 20);
			Assert.Equal(new Point(10, 20), rel.mylocation);
			bool shown = false;
			// setup shows a window, so it runs on the program's UI thread.
			app.Do(delegate { shown = rel.setup(); });
			Assert.True(shown);
			app.Do(rel.dispose);
			Assert.False(rel.connect);

			// A new instance reads back what the first one saved (SaveAsXML / LoadFromXML).
			rel.connect = true;
			// The filter set before dispose was saved, so reconnecting reads 3 back.
			Assert.Equal(3, rel.filter);
			rel.dispose();

			// A path with no DLL behind it leaves connect false.
			rel.path = Path.Combine(Addins, "none.dll");
			rel.connect = true;
			Assert.False(rel.connect);
		}

		[Fact]
		public void Sreach_DLLs_lists_addins_by_interface_and_skips_the_interface_dll()
		{
			// Each interface name picks out exactly one add-in DLL, and the interface library
			// itself is never listed.
			Assert.Equal(new[] { "ShutterRelease.dll" }, sreach_DLLs.get_list(Addins, "IRelease").ToArray());
			Assert.Equal(new[] { "ASCOMbridge.dll" }, sreach_DLLs.get_list(Addins, "ITelescope").ToArray());
		}

		[Fact]
		public void Utilities_chooses_through_the_chooser_addin()
		{
			Utilities chooser = newer_than_a_collected_one(() => new Utilities(Path.Combine(Addins, "ASCOMbridge.dll")));
			Assert.Equal("Telescope", chooser.DeviceType);
			Assert.Equal("Simulator.Telescope", chooser.Choose(""));
		}

		[Fact]
		public void Check_version_is_0_0_without_an_ascom_helper()
		{
			Assert.Equal("0.0", new check().Version);
		}
	}
}
