// Stand-in: the simulated telescope rig. There is no mount, camera or controller here, so the
// stand-ins of the camera, the HID and serial controller and the ASCOM mount all share this one
// mount in-process: a pulse that any of them gives moves the star field that the camera shows.
using System;

namespace Stubs
{
	public static class Rig
	{
		/// <summary>Axis 0 is RA (image x), axis 1 is Dec (image y).</summary>
		public const int RA = 0, DEC = 1;
		/// <summary>Image pixels for one degree of mount motion (ASCOM rates are in deg/s).</summary>
		public const double PixelsPerDegree = 4800;

		static readonly object gate = new object();
		static double[] pos = new double[2];
		static double[] latched = new double[2];
		static double[] pulseRate = new double[2];
		static DateTime[] pulseEnd = new DateTime[2];
		static DateTime last = DateTime.Now;

		/// <summary>Unguided drift of the mount in pixels per second (x, y).</summary>
		public static double DriftX = 0.3, DriftY = 0.1;

		/// <summary>
		/// The serial controller units are served from the first use of the rig on: RIG_SERIAL
		/// names their device ends (pty paths, ':' between them), which stubs/run makes.
		/// </summary>
		static Rig()
		{
			string devices = Environment.GetEnvironmentVariable("RIG_SERIAL");
			if (!string.IsNullOrEmpty(devices))
				foreach (string device in devices.Split(':'))
					Unit.ServeSerial(device);
		}

		static void update()
		{
			DateTime now = DateTime.Now;
			double dt = (now - last).TotalSeconds;
			for (int a = 0; a < 2; a++)
			{
				pos[a] += latched[a] * dt;
				if (pulseEnd[a] > last)
				{
					DateTime end = pulseEnd[a] < now ? pulseEnd[a] : now;
					pos[a] += pulseRate[a] * (end - last).TotalSeconds;
				}
			}
			pos[RA] += DriftX * dt;
			pos[DEC] += DriftY * dt;
			last = now;
		}

		/// <summary>Where the mount has moved the star field, in image pixels.</summary>
		public static double X { get { lock (gate) { update(); return pos[RA]; } } }
		public static double Y { get { lock (gate) { update(); return pos[DEC]; } } }

		/// <summary>Moves an axis at rate px/s until it is set again (0 stops it).</summary>
		public static void Move(int axis, double rate)
		{
			lock (gate) { update(); latched[axis] = rate; }
		}

		/// <summary>Moves an axis at rate px/s for ms milliseconds, from now on.</summary>
		public static void Pulse(int axis, double rate, int ms)
		{
			lock (gate)
			{
				update();
				pulseRate[axis] = rate;
				pulseEnd[axis] = last.AddMilliseconds(ms);
			}
		}

		public static bool Pulsing
		{
			get { lock (gate) { DateTime now = DateTime.Now; return pulseEnd[RA] > now || pulseEnd[DEC] > now; } }
		}
	}
}
