/*
 * Wraps SerialPort so that opening fails and raises USBPortMissing when the port is absent. A
 * background watch thread polls the open port every 5 ms, raising DataReceived while bytes wait
 * and USBPortMissing when the device vanishes. Close clears the watch field to end that loop
 * before closing the base port.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace Serial
{
	/// <summary>
	/// USB シリアル変換器のポート。ポートが見つからない・外れたときに USBPortMissing を出す。
	/// 受信の見張りスレッドが、受信データがあれば DataReceived を出す（Mono の SerialPort は
	/// DataReceived を出さないため）。
	/// </summary>
	public class USBSerialPort : SerialPort
	{
		public delegate void PortMissing();
		public event PortMissing USBPortMissing;
		public new event SerialDataReceivedEventHandler DataReceived;

		private Thread watch;

		/// <summary>Mono's SerialPort has no DiscardNull; the port then keeps the nulls.</summary>
		public new bool DiscardNull
		{
			get { return base.DiscardNull; }
			// Where setting DiscardNull is not implemented, the setting is ignored and null bytes
			// stay in the data.
			set { try { base.DiscardNull = value; } catch (NotImplementedException) { } }
		}

		public new void Open()
		{
			if (!present())
			{
				missing();
				throw new IOException(PortName + " not found.");
			}
			base.Open();
			watch = new Thread(watch_worker);
			watch.IsBackground = true;
			watch.Start();
		}

		public new void Close()
		{
			Thread w = watch;
			watch = null;
			// The join is skipped when a handler on the watch thread itself calls Close.
			if (w != null && w != Thread.CurrentThread) w.Join(500);
			base.Close();
		}

		private bool present()
		{
			return File.Exists(PortName) || Array.IndexOf(GetPortNames(), PortName) >= 0;
		}

		private void missing()
		{
			if (USBPortMissing != null) USBPortMissing();
		}

		private void watch_worker()
		{
			while (watch == Thread.CurrentThread)
			{
				try
				{
					if (!IsOpen) break;
					// Throwing lets the catch report the loss, which happens only while this
					// thread is still the watcher, so Close raises nothing.
					if (!present()) throw new IOException(PortName + " is gone.");
					if (BytesToRead > 0)
					{
						if (DataReceived != null) DataReceived(this, null);
						// There is no sleep after firing, so the event repeats until a handler
						// reads the waiting bytes.
						continue;
					}
				}
				catch
				{
					// 読めなくなった：ポートが外れた
					if (watch == Thread.CurrentThread) missing();
					break;
				}
				Thread.Sleep(5);
			}
		}
	}
}
