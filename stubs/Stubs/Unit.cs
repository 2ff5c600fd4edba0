// Stand-in: the guide controller unit (USB HID and serial). There is no unit here; this one
// answers the program's commands with the link codes of the program's NUMERICS.cs and moves the
// simulated rig: timed pulses (a first reply when the pulse starts, a second when it ends), latch
// on/off, acceleration, release (shutter line), lock, version, temperature and the custom relay
// to the camera's settings registers.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Stubs
{
	public static class Unit
	{
		public const int VendorId = 0x20E1, ProductId = 0x0011;
		public const string HidPath = @"\\?\hid#vid_20e1&pid_0011#sim#0";
		/// <summary>The unit's time unit for timed pulses (the program's minimumcontrolunit).</summary>
		public const int TimeUnitMs = 5;
		public const byte HardRevision = 1, SoftRevision = 2;
		const byte REG = 0x00, UNKNOWN = 0x13;

		/// <summary>Guide speed in image pixels per second; acceleration doubles it.</summary>
		public static double Speed = 10;
		public static bool Accel, Locked, Shutter;
		/// <summary>How many times the shutter line was switched on.</summary>
		public static int Releases;
		public static double Temperature = 23.5;
		/// <summary>Whether the HID unit is plugged in; Plug raises the port's arrival or removal.</summary>
		public static bool HidPlugged = true;
		public static event EventHandler Plugged;

		public static void Plug(bool on)
		{
			HidPlugged = on;
			if (Plugged != null) Plugged(null, EventArgs.Empty);
		}

		/// <summary>
		/// Carries out one command. Returns the reply's result code; ended is called when a timed
		/// pulse ends (its second reply).
		/// </summary>
		public static byte Do(byte control, int interval, Action ended)
		{
			int dir = control >> 4, mode = control & 0x0f;
			if (dir >= 1 && dir <= 4 && mode <= 2)
			{
				// 1 East (RA-), 2 West (RA+), 3 South (Dec-), 4 North (Dec+)
				int axis = dir <= 2 ? Rig.RA : Rig.DEC;
				double rate = ((dir % 2 == 0) ? 1 : -1) * Speed * (Accel ? 2 : 1);
				if (mode == 0)
				{
					int ms = interval * TimeUnitMs;
					Rig.Pulse(axis, rate, ms);
					Thread pulse = new Thread(delegate () { Thread.Sleep(ms); ended(); });
					pulse.IsBackground = true;
					pulse.Start();
				}
				else Rig.Move(axis, mode == 1 ? rate : 0);
				return REG;
			}
			switch (control)
			{
				case 0x00: break;
				case 0x01: Locked = true; break;
				case 0x02: Locked = false; break;
				case 0x04: Locked = false; Rig.Move(Rig.RA, 0); Rig.Move(Rig.DEC, 0); break;
				case 0x05: break;
				case 0x06: break;
				case 0x51: Accel = true; break;
				case 0x52: Accel = false; break;
				case 0x61: Shutter = true; Releases++; break;
				case 0x62: Shutter = false; break;
				case 0x71: break;
				default: return UNKNOWN;
			}
			return REG;
		}

		/// <summary>The data a command's reply carries.</summary>
		static byte[] data(byte control, byte[] request)
		{
			switch (control)
			{
				case 0x00:
				case 0x05: return new byte[] { HardRevision, SoftRevision };
				case 0x06: return Encoding.ASCII.GetBytes(temperature());
				case 0x71: return custom(request);
				default: return new byte[0];
			}
		}

		/// <summary>The custom relay reads the camera's register request[0]: {register, value}.</summary>
		static byte[] custom(byte[] request)
		{
			byte[] registers = DShow.Device.DsDevice.Registers;
			if (request.Length < 1 || request[0] >= registers.Length) return null;
			return new byte[] { request[0], registers[request[0]] };
		}

		static string temperature()
		{
			return (Temperature < 0 ? "-" : "+") + ((int)Math.Round(Math.Abs(Temperature) * 10)).ToString("000");
		}

		#region HID
		/// <summary>
		/// One HID report {id, length, control, seq hi, seq lo, pulse time, data...}; each reply
		/// goes to reply as a report {id, length, result, seq hi, seq lo, data...}.
		/// </summary>
		public static void Hid(byte[] report, Action<byte[]> reply)
		{
			byte control = report[2];
			byte seqH = report[3], seqL = report[4];
			byte[] request = new byte[report[1] - 4];
			Array.Copy(report, 6, request, 0, request.Length);
			Action<byte, byte[]> send = delegate (byte result, byte[] d)
			{
				byte[] r = new byte[5 + d.Length];
				r[1] = (byte)(3 + d.Length);
				r[2] = result;
				r[3] = seqH;
				r[4] = seqL;
				d.CopyTo(r, 5);
				reply(r);
			};
			byte code = Do(control, report[5], delegate { send(REG, new byte[0]); });
			byte[] answer = code == REG ? data(control, request) : new byte[0];
			if (answer == null)
			{
				code = UNKNOWN;
				answer = new byte[0];
			}
			send(code, answer);
		}
		#endregion

		#region serial
		/// <summary>
		/// Serves the unit on a serial line (the device end of a pty pair): requests and replies
		/// are three characters and CR.
		/// </summary>
		public static void ServeSerial(string device)
		{
			Thread th = new Thread(delegate ()
			{
				using (FileStream input = new FileStream(device, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1))
				using (FileStream output = new FileStream(device, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
				{
					object gate = new object();
					Action<string> write = delegate (string text)
					{
						byte[] b = Encoding.ASCII.GetBytes(text + "\r");
						try { lock (gate) { output.Write(b, 0, b.Length); output.Flush(); } }
						catch (IOException) { }	// the line is gone
					};
					StringBuilder line = new StringBuilder();
					int c;
					try
					{
						while ((c = input.ReadByte()) >= 0)
						{
							if (c != '\r') { line.Append((char)c); continue; }
							string request = line.ToString().Trim();
							line.Length = 0;
							if (request.Length == 3) Serial(request, write);
						}
					}
					catch (IOException) { }	// the line is gone
				}
			});
			th.IsBackground = true;
			th.Name = "serial unit " + device;
			th.Start();
		}

		static void Serial(string request, Action<string> write)
		{
			const string letters = " ewsnar";
			byte control;
			int interval = 0;
			switch (request)
			{
				case "ini": control = 0x00; break;
				case "lck": control = 0x01; break;
				case "ulk": control = 0x02; break;
				case "bye": control = 0x04; break;
				case "vsn": control = 0x05; break;
				case "tmp": control = 0x06; break;
				default:
					int dir = letters.IndexOf(request[0]);
					string rest = request.Substring(1);
					if (request[0] == 'c' && int.TryParse(rest, out interval)) control = 0x71;
					else if (dir <= 0) control = 0xFF;
					else if (rest == "on") control = (byte)(dir << 4 | 1);
					else if (rest == "of") control = (byte)(dir << 4 | 2);
					else if (dir <= 4 && int.TryParse(rest, out interval)) control = (byte)(dir << 4);
					else control = 0xFF;
					break;
			}
			string version = "v" + HardRevision.ToString("X") + SoftRevision.ToString("X");
			if (Do(control, interval, delegate { write(request.Substring(0, 1) + "en"); }) != REG)
			{
				write("err");
				return;
			}
			switch (control)
			{
				case 0x00: write("iok"); write(version); break;
				case 0x05: write(version); break;
				case 0x71:
					byte[] value = custom(new byte[] { (byte)interval });
					write(value == null ? "err" : "c" + value[1].ToString("X2"));
					break;
				case 0x06:
					// Two 't' frames that the program joins.
					string t = temperature();
					write("t" + t.Substring(0, 2));
					write("t" + t.Substring(2, 2));
					break;
				default: write(request); break;
			}
		}
		#endregion
	}
}
