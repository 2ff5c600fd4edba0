using System;
using System.Threading;
using Stubs;
using Xunit;

namespace NorvaDor.Tests
{
	/// <summary>The rules that guiding rests on: Lean's analysis, Controlor's pairing, pulses and checks.</summary>
	public class GuideRuleTests : IClassFixture<ProgramFixture>, IDisposable
	{
		readonly ProgramFixture app;
		main Main { get { return app.Main; } }

		public GuideRuleTests(ProgramFixture app)
		{
			this.app = app;
			app.Idle();
		}

		public void Dispose()
		{
			app.Do(Main.LeanningClear);
		}

		/// <summary>n samples every 100 ms, at the place where(t in ms) gives.</summary>
		Lean samples(int n, Func<double, point> where)
		{
			Lean L = new Lean(Main, 0, n);
			L.B.scale = 0.8;
			DateTime t0 = new DateTime(2026, 1, 1);
			for (int i = 0; i < n; i++) L.B.P.add(new position(t0.AddMilliseconds(i * 100), where(i * 100), 1));
			return L;
		}

		[Fact]
		public void Analyze_fits_speed_and_backlash_and_refuses_too_few_or_outside_samples()
		{
			Lean L = samples(20, t => new point(50 + (t > 300 ? 0.01 * (t - 300) : 0), 60));
			Assert.True(L.analyze());
			Assert.Equal(300, L.B.backlash, 3);
			Assert.Equal(0.008, L.B.Xspeed, 6);
			Assert.Equal(0, L.B.Yspeed, 6);
			// The learned drift (kept times scale) is taken out in pixels, so the backlash stays.
			L = samples(20, t => new point(50 + 0.002 * t + (t > 300 ? 0.01 * (t - 300) : 0), 60));
			L.B.Xfreerun = 0.002 * 0.8;
			Assert.True(L.analyze());
			Assert.Equal(300, L.B.backlash, 3);

			Assert.False(samples(4, t => new point(50 + 0.01 * t, 60)).analyze());
			Assert.True(app.Said("Too few valid samples.", 3000));
			Assert.False(samples(20, t => new point(50 + 0.1 * t, 60)).analyze());
			Assert.True(app.Said("The star left the scope. Cannot analyze.", 3000));
		}

		[Fact]
		public void Freerun_is_the_mean_drift_and_zero_when_not_used()
		{
			Lean L = samples(10, t => new point(50 + 0.0005 * t, 60 - 0.0002 * t));
			Assert.True(L.freerun());
			Assert.Equal(0.0004, L.B.Xfreerun, 7);
			Assert.Equal(-0.00016, L.B.Yfreerun, 7);
			Assert.False(samples(2, t => new point(50, 60)).freerun());

			Main.S.current.useFreerun = false;
			try
			{
				Assert.True(L.freerun());
				Assert.Equal(0, L.B.Xfreerun);
			}
			finally { Main.S.current.useFreerun = true; }
		}

		/// <summary>A calibration with these speeds (video px/ms) for LEAN 0..3.</summary>
		bool calibrate(double[] X, double[] Y)
		{
			for (int i = 0; i <= 3; i++)
			{
				Main.LEAN[i] = new Lean(Main, i, 20);
				Main.LEAN[i].B.Xspeed = X[i];
				Main.LEAN[i].B.Yspeed = Y[i];
			}
			bool paired = Main.ctrl.adjust();
			for (int i = 0; i <= 3; i++) Main.LEAN[i].B.backlashEnd = false;
			Main.leaned = paired;
			return paired;
		}

		[Fact]
		public void Adjust_pairs_opposite_directions_and_refuses_the_rest()
		{
			Assert.True(calibrate(new[] { 0.01, -0.01, 0, 0 }, new[] { 0, 0, 0.01, -0.01 }));
			Assert.Equal(new[] { 0, 1, 2, 3 }, new[] { Main.LEAN[0].B.actualdirection, Main.LEAN[1].B.actualdirection, Main.LEAN[2].B.actualdirection, Main.LEAN[3].B.actualdirection });

			Assert.False(calibrate(new[] { 0.01, 0.01, 0, 0 }, new[] { 0, 0, 0.01, -0.01 }));
			Assert.True(app.Said("A direction does not move. Cannot control.", 3000));
			Assert.False(calibrate(new[] { 0.01, 0, -0.01, 0 }, new[] { 0, 0.01, 0, -0.01 }));
			Assert.True(app.Said("The directions are not paired. Cannot control.", 3000));
		}

		[Fact]
		public void Pulse_time_is_distance_over_speed_and_backlash_is_taken_up_once()
		{
			ProgramLink();
			app.Camera();
			Rig.DriftX = Rig.DriftY = 0;
			Assert.True(calibrate(new[] { 0.01, -0.01, 0, 0 }, new[] { 0, 0, 0.01, -0.01 }));
			point center = new point(100, 100);

			// 5 px in the scope image is 4 video px: 400 ms West at 0.01 px/ms.
			double x = Rig.X, y = Rig.Y;
			Assert.True(Main.ctrl.moveTOpoint(center, new point(95, 100)));
			Assert.InRange(Rig.X - x, 3.6, 4.4);
			Assert.InRange(Rig.Y - y, -0.2, 0.2);
			y = Rig.Y;
			Assert.True(Main.ctrl.moveTOpoint(center, new point(100, 105)));
			Assert.InRange(Rig.Y - y, -4.4, -3.6);

			// 1 px is 80 ms, 16 units: under a threshold of 20 nothing is sent.
			Main.S.current.Xthreshold = 20;
			x = Rig.X;
			try { Assert.True(Main.ctrl.moveTOpoint(center, new point(99, 100))); }
			finally { Main.S.current.Xthreshold = 1; }
			Assert.InRange(Rig.X - x, -0.2, 0.2);

			// Slack pending on West: 200 ms more does not fit in one pulse, so it is taken up first.
			Main.LEAN[0].B.Vfactor = 1;
			Main.LEAN[0].B.backlash = 200;
			Main.LEAN[0].B.backlashEnd = true;
			Main.ctrl.XBLreductrate = 1;
			x = Rig.X;
			Assert.True(Main.ctrl.moveTOpoint(center, new point(95, 100)));
			Assert.InRange(Rig.X - x, 5.4, 6.6);
			Assert.False(Main.LEAN[0].B.backlashEnd);
			Assert.True(Main.LEAN[1].B.backlashEnd);
		}

		[Fact]
		public void Evaluation_needs_OKcount_hits_in_a_row()
		{
			ProgramLink();
			app.Camera();
			Rig.DriftX = Rig.DriftY = 0;
			app.Do(delegate { Main.video.CaptureForm_DoubleClick(this, EventArgs.Empty); });
			Thread.Sleep(1500);
			position star = Main.video.P.getaverage(Main.S, 1, 0);
			Main.CenterPoint = star.p;
			Assert.True(Main.ctrl.evaluation(3, true));

			// The star is pushed away and back: hit, hit, miss, miss, hit is never three in a row.
			Thread mover = new Thread(delegate ()
			{
				Thread.Sleep(2300);
				Rig.Pulse(Rig.RA, 100, 100);
				Thread.Sleep(1000);
				Rig.Pulse(Rig.RA, -100, 100);
			});
			mover.Start();
			try { Assert.False(Main.ctrl.evaluation(5, true)); }
			finally { mover.Join(); }
		}

		void ProgramLink()
		{
			if (!Main.port.isOpen) app.Do(delegate { Main.port_open(""); });
			Assert.True(Main.port.isOpen);
		}
	}
}
