using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Stubs;
using Xunit;

namespace NorvaDor.Tests
{
	/// <summary>A serial line made by socat: the port COMn in the working directory and its device end.</summary>
	public sealed class SerialLine : IDisposable
	{
		public readonly string Port, Device;
		readonly Process socat;

		public SerialLine(int n, bool served)
		{
			Port = "COM" + n;
			// The process id in the device name keeps two test runs from sharing one device end.
			Device = Path.Combine(Path.GetTempPath(), "unit" + n + "-" + Process.GetCurrentProcess().Id);
			// Both ends are raw with echo off, so bytes pass unchanged and nothing is sent back by
			// the terminal layer.
			socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + Path.GetFullPath(Port) + " pty,raw,echo=0,link=" + Device) { UseShellExecute = false });
			// Waits up to 5 s (50 × 100 ms) for socat to create both links. The constructor goes
			// on even if they never appear, and opening the port then fails.
			for (int i = 0; i < 50 && !(File.Exists(Port) && File.Exists(Device)); i++) Thread.Sleep(100);
			// A line made with served false has nothing on the device end, which the silent-unit
			// test relies on.
			if (served) Unit.ServeSerial(Device);
		}

		public void Dispose()
		{
			socat.Kill();
			socat.WaitForExit();
			// Killed, socat leaves its links behind.
			File.Delete(Port);
			File.Delete(Device);
		}
	}

	/// <summary>GenericPort over the three kinds of link, against the unit and mount stand-ins.</summary>
	public class LinkTests
	{
		static COM_buffer send(GenericPort port, byte control, int interval, out TimeSpan took)
		{
			// Each call takes its own pipe and gives it back. start blocks until the reply, so
			// took covers the whole round trip.
			object pipe = port.alocate_pipe();
			Assert.NotNull(pipe);
			using (ManualResetEvent wake = new ManualResetEvent(false))
			{
				DateTime start = DateTime.Now;
				port.Set_command(pipe, new COM_buffer(control, interval));
				Assert.True(port.start(pipe, wake));
				took = DateTime.Now - start;
				COM_buffer reply = port.Get_response(pipe);
				port.release_pipe(pipe);
				return reply;
			}
		}

		/// <summary>Scans, opens, sends a 99-unit pulse West (RA+) and closes.</summary>
		static void open_pulse_close(GenericPort port, string unit, int scan)
		{
			Rig.DriftX = Rig.DriftY = 0;
			ArrayList units = port.get_ports(scan);
			Assert.Contains(unit, units.ToArray());
			Assert.True(port.open_port(unit));
			Assert.True(port.isOpen);
			Assert.Equal(unit, port.DevicePath);

			double x = Rig.X;
			TimeSpan took;
			COM_buffer reply = send(port, 0x20, 99, out took);
			// A pulse command is answered with the REG control code.
			Assert.Equal((byte)NUMERICS.CONTROL.REG, reply.control);
			// The reply is the second one, when the 495 ms pulse has ended.
			Assert.True(took >= TimeSpan.FromMilliseconds(480), took.ToString());
			// With drift off, the pulse moves Rig.X by 4.5 to 5.5 px.
			Assert.InRange(Rig.X - x, 4.5, 5.5);

			Assert.True(port.close_port());
			Assert.False(port.isOpen);
		}

		[Fact]
		public void Hid_link_scans_opens_pulses_and_closes()
		{
			using (GenericPort port = new GenericPort((int)GenericPort.Which.HID, new Settings(), Unit.TimeUnitMs))
			{
				open_pulse_close(port, Unit.HidPath, 0);
			}
		}

		[Fact]
		public void Serial_link_scans_opens_pulses_and_closes()
		{
			using (SerialLine line = new SerialLine(1, true))
			using (GenericPort port = new GenericPort((int)GenericPort.Which.COM, new Settings(), Unit.TimeUnitMs))
			{
				open_pulse_close(port, line.Port, 4);
				// A scan closes the open unit, and the port says so.
				Assert.True(port.open_port(line.Port));
				Assert.Equal(new object[] { line.Port }, port.get_ports(1).ToArray());
				Assert.False(port.isOpen);
			}
		}

		[Fact]
		public void Ascom_link_opens_pulses_and_closes()
		{
			Settings s = new Settings();
			// For ASCOM, COMport holds the driver id, and a scan returns it as the only entry.
			s.COMport = "Simulator.Telescope";
			using (GenericPort port = new GenericPort((int)GenericPort.Which.ASCOM, s, Unit.TimeUnitMs))
			{
				Assert.Equal(new object[] { s.COMport }, port.get_ports(0).ToArray());
				Assert.True(port.open_port(s.COMport));
				double y = Rig.Y;
				TimeSpan took;
				// The ASCOM link answers with control 0 while the pulse is still running; the 300
				// ms sleep lets Rig.Y fall before it is checked.
				Assert.Equal(0, send(port, 0x30, 40, out took).control);
				Thread.Sleep(300);
				Assert.True(Rig.Y < y - 1);
				Assert.True(port.close_port());
				Assert.False(port.isOpen);
			}
		}

		[Fact]
		public void Open_handshake_gives_the_revisions_and_T_START_when_asked()
		{
			Settings s = new Settings();
			s.TS_ST_mode = 1;
			using (SerialLine line = new SerialLine(5, true))
			using (GenericPort port = new GenericPort((int)GenericPort.Which.COM, s, Unit.TimeUnitMs))
			{
				Assert.True(port.open_port(line.Port));
				Assert.Equal(Unit.HardRevision, port.HardRevision);
				Assert.Equal(Unit.SoftRevision, port.SoftRevision);
				Assert.True(Unit.Locked);
				Assert.True(port.close_port());
				Assert.False(Unit.Locked);
			}
		}

		[Fact]
		public void Serial_temperature_comes_as_two_frames_joined_into_one_reply()
		{
			using (SerialLine line = new SerialLine(6, true))
			using (GenericPort port = new GenericPort((int)GenericPort.Which.COM, new Settings(), Unit.TimeUnitMs))
			{
				Assert.True(port.open_port(line.Port));
				TimeSpan took;
				// Run twice, so the second reading shows that the first left no half frame behind.
				for (int i = 0; i < 2; i++)
				{
					// One reply has control 0 and carries the five ASCII bytes of both frames
					// joined.
					COM_buffer reply = send(port, 0x06, 0, out took);
					Assert.Equal(0, reply.control);
					Assert.Equal("t+235", System.Text.Encoding.ASCII.GetString(reply.buffer));
					// The held half is let go once nothing waits.
					Thread.Sleep(250);
				}
				port.close_port();
			}
		}

		[Fact]
		public void Silent_serial_unit_times_out_and_the_port_does_not_open()
		{
			using (SerialLine line = new SerialLine(7, false))
			{
				using (GenericPort port = new GenericPort((int)GenericPort.Which.COM, new Settings(), Unit.TimeUnitMs))
				{
					// With nothing answering, a scan finds no unit and open fails.
					Assert.Empty(port.get_ports(7));
					Assert.False(port.open_port(line.Port));
				}
				// The communicator is driven directly on an opened USBSerialPort to see the code a
				// silent unit gives: TOUT from the COMERR group.
				COM_recieve rec = new COM_recieve();
				using (Serial.USBSerialPort com = new Serial.USBSerialPort())
				{
					com.PortName = line.Port;
					com.Open();
					rec.device = com;
					COMcomminucator pipe = new COMcomminucator(rec, new object(), new Settings());
					pipe.set_command = new COM_buffer(0x05, 0);
					pipe.start(new ManualResetEvent(false));
					Assert.Equal((byte)NUMERICS.ERRORS.COMERR.TOUT, pipe.get_response.control);
					pipe.Dispose();
					com.Close();
				}
				rec.Dispose();
			}
		}

		[Fact]
		public void Unknown_command_and_missing_unit_fail()
		{
			using (GenericPort port = new GenericPort((int)GenericPort.Which.HID, new Settings(), Unit.TimeUnitMs))
			{
				Assert.True(port.open_port(Unit.HidPath));
				TimeSpan took;
				// An unknown control byte is answered with a non-zero control.
				Assert.NotEqual(0, send(port, 0x7E, 0, out took).control);
				// Unplugging drops isOpen and empties the scan. Replugging sits in finally so
				// later tests still have a unit.
				Unit.Plug(false);
				try
				{
					Assert.False(port.isOpen);
					Assert.Empty(port.get_ports(0));
				}
				finally { Unit.Plug(true); }
				// The unit that comes back opens again by itself.
				Assert.True(port.isOpen);
				port.close_port();
			}
		}

		[Fact]
		public void Waittinglist_wraps_its_sequence_and_keeps_a_timed_move_for_its_second_reply()
		{
			Waittinglist list = new Waittinglist();
			ushort last = 0;
			// get_sequence counts from 1 to 0xffff and then wraps to 1, skipping 0: after 0xffff
			// calls the last value is 0xffff, and the next is 1.
			for (int i = 0; i < 0xffff; i++) last = list.get_sequence;
			Assert.Equal(0xffff, last);
			Assert.Equal(1, list.get_sequence);

			// The int.MaxValue deadline keeps purge away from these entries. The timed move (0x20)
			// survives its first remove, leaving count 1 after both removes; the latch (0x21) goes
			// at once, and a second remove of 1 empties the list.
			waittinglist_value timed = new waittinglist_value(int.MaxValue, null);
			timed.control = 0x20;
			waittinglist_value latch = timed;
			latch.control = 0x21;
			list.add(1, timed);
			list.add(2, latch);
			Assert.True(list.remove(1, false));
			Assert.True(list.remove(2, false));
			Assert.Equal(1, list.count);
			Assert.True(list.remove(1, false));
			Assert.Equal(0, list.count);
		}

		[Fact]
		public void Purges_answer_a_late_reply_with_the_timeout_codes()
		{
			HIDcomminucator hid = new HIDcomminucator(new HID_recieve(), new object(), new Settings(), 5);
			Waittinglist list = new Waittinglist();
			// The deadline is one tick in the past, so purge at the current tick answers the HID
			// communicator with RES.TOUT, drops the entry and returns 1.
			list.add(7, new waittinglist_value(Environment.TickCount - 1, hid));
			Assert.Equal(1, list.purge(Environment.TickCount));
			Assert.Equal((byte)NUMERICS.ERRORS.RES.TOUT, hid.get_response.control);
			Assert.Equal(0, list.count);

			COMcomminucator com = new COMcomminucator(new COM_recieve(), new object(), new Settings());
			Swaittinglist slist = new Swaittinglist();
			Swaittinglist_value first = new Swaittinglist_value(0x20, com, Environment.TickCount - 1);
			Swaittinglist_value second = first;
			second.first = false;
			// A first-reply entry and a second-reply entry of the same command are answered with
			// different codes, 0x03 and 0x83, and each purge removes its entry.
			slist.add("100" + "20", first);
			Assert.Equal(1, slist.purge(Environment.TickCount));
			Assert.Equal(0x03, com.get_response.control);
			slist.add("200" + "20", second);
			Assert.Equal(1, slist.purge(Environment.TickCount));
			Assert.Equal(0x83, com.get_response.control);
			Assert.Equal(0, slist.count);
			hid.Dispose();
			com.Dispose();
		}

		[Fact]
		public void Error_message_names_a_code_in_the_culture_language()
		{
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			try
			{
				// en-US gives the English texts, and code 0 has no text, so it gives an empty
				// string.
				Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
				Assert.Equal("Transmission Timeout.", GenericPort.error_message((byte)NUMERICS.ERRORS.COMERR.TOUT));
				Assert.Equal("Port error", GenericPort.error_message((byte)NUMERICS.ERRORS.COMMERR.OTHER));
				Assert.Equal("", GenericPort.error_message(0));
				// ja-JP turns the same codes into Japanese texts.
				Thread.CurrentThread.CurrentCulture = new CultureInfo("ja-JP");
				Assert.Equal("受信タイムアウト", GenericPort.error_message((byte)NUMERICS.ERRORS.RES.TOUT));
			}
			finally { Thread.CurrentThread.CurrentCulture = culture; }
		}
	}
}
