// Stand-in: the ASCOM bridge add-in (ASCOMbridge.dll) and the ASCOM driver chooser. There is no
// ASCOM platform or mount here; the bridge drives the simulated mount of the rig (Stubs.Rig), and
// the chooser knows that one driver.
using System;
using Stubs;

namespace ASCOMbridge
{
	public class Chooser : b_SGR.IUtilities
	{
		public const string SimulatorID = "Simulator.Telescope";
		string deviceType = "Telescope";

		public Chooser()
		{
		}

		public string DeviceType
		{
			get { return deviceType; }
			set { deviceType = value; }
		}

		/// <summary>No dialog: the simulated mount is the only driver there is.</summary>
		public string Choose(string driver_ID)
		{
			return deviceType == "Telescope" ? SimulatorID : "";
		}

		public void Dispose()
		{
		}
	}

	public class Bridge : b_SGR.ITelescope
	{
		/// <summary>Sidereal rate in degrees per second: the fastest guide rate of the mount.</summary>
		const double Sidereal = 0.0041781;
		bool exists;
		bool connected = false;
		string direction = "";
		int axis = Rig.RA;
		double raRate = Sidereal / 2, decRate = Sidereal / 2;

		public Bridge(string driver_ID)
		{
			exists = (driver_ID == Chooser.SimulatorID);
		}

		public int Direction { get; set; }
		public int GDirection { get; set; }

		public bool Connected
		{
			get { return connected; }
			set { connected = value && exists; }
		}

		public bool has_telescope { get { return exists; } }
		public bool CanPulseGuide { get { return true; } }
		public bool CanMoveAxis { get { return true; } }
		public bool CanSetRightAscensionRate { get { return true; } }
		public bool CanSetDeclinationRate { get { return true; } }
		public bool AtPark { get { return false; } }
		public bool IsPulseGuiding { get { return Rig.Pulsing; } }

		public double GuideRateRightAscension
		{
			get { return raRate; }
			set { raRate = value; }
		}

		public double GuideRateDeclination
		{
			get { return decRate; }
			set { decRate = value; }
		}

		/// <summary>{maximum, minimum} guide rate in degrees per second.</summary>
		public double[] Axisrate
		{
			get { return new double[] { Sidereal, Sidereal / 20 }; }
		}

		public void GuideDirections(string name)
		{
			direction = name;
		}

		public void TelescopeAxes(string name)
		{
			axis = (name == "axisSecondary") ? Rig.DEC : Rig.RA;
		}

		public void PulseGuide(int interval)
		{
			if (!connected) throw new InvalidOperationException("Not connected");
			switch (direction)
			{
				case "guideWest": Rig.Pulse(Rig.RA, raRate * Rig.PixelsPerDegree, interval); break;
				case "guideEast": Rig.Pulse(Rig.RA, -raRate * Rig.PixelsPerDegree, interval); break;
				case "guideNorth": Rig.Pulse(Rig.DEC, decRate * Rig.PixelsPerDegree, interval); break;
				case "guideSouth": Rig.Pulse(Rig.DEC, -decRate * Rig.PixelsPerDegree, interval); break;
				default: throw new ArgumentException("Unknown direction " + direction);
			}
		}

		/// <summary>rate in degrees per second; its sign gives the way, 0 stops the axis.</summary>
		public void MoveAxis(double rate)
		{
			if (!connected) throw new InvalidOperationException("Not connected");
			Rig.Move(axis, rate * Rig.PixelsPerDegree);
		}

		public void Dispose()
		{
			if (connected)
			{
				Rig.Move(Rig.RA, 0);
				Rig.Move(Rig.DEC, 0);
			}
			connected = false;
		}
	}
}
