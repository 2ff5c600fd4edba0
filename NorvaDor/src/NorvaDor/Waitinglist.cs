/*
 * Tracks HID requests that await a reply, keyed by a 16-bit sequence number. HIDcomminucator.send
 * registers an entry with a deadline and itself as waiter, then sends the report;
 * HID_recieve.data_alival reads the sequence from each incoming report, removes the entry and
 * wakes the waiter with the reply. A background thread purges entries past their deadline and
 * wakes their waiters with a timeout response. Timed moves get two replies, so their entry
 * survives the first non-forced removal.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;


namespace NorvaDor
{
	public class Waittinglist
	{
		System.Collections.Hashtable waittinglist;
		/// <summary>
		/// Static, so it is shared by every Waittinglist and reset to 0 whenever one is
		/// constructed.
		/// </summary>
		static ushort sequence;

		public Waittinglist()
		{
			waittinglist = new System.Collections.Hashtable();
			sequence = 0;
		}

		~Waittinglist()
		{
			waittinglist.Clear();
		}

		/// <summary>
		/// Increments before returning and wraps 0xffff to 1, so 0 is never issued: 0xfffe gives
		/// 0xffff, and the next call gives 1. It takes no lock.
		/// </summary>
		public ushort get_sequence
		{
			get
			{
				if (sequence == 0xffff)
				{
					sequence = 1;
				}
				else
				{
					sequence++;
				}
				return sequence;
			}
		}

		public int count
		{
			get
			{
                return waittinglist.Count;
			}
		}

		/// <summary>
		/// A missing key gives a value with a null waiter, which data_alival treats as nobody
		/// waiting.
		/// </summary>
		public waittinglist_value get_Value(ushort key)
		{
			if (waittinglist.ContainsKey(key) == true)
				return (waittinglist_value)waittinglist[key];
			else
				return new waittinglist_value(0, null);
		}

		/// <summary>
		/// Refuses an existing key and returns false, whereas ADD overwrites it.
		/// </summary>
		public bool add(ushort key, waittinglist_value value)
		{
			lock (waittinglist.SyncRoot)
			{
				try
				{
					if (waittinglist.ContainsKey(key) == true)
						return false;
					waittinglist.Add(key, value);
	                return true;
				}
				catch
				{ }
			}
			return false;
		}

		public bool ADD(ushort key, waittinglist_value value)
		{
			lock (waittinglist.SyncRoot)
			{
				try
				{
					if (waittinglist.ContainsKey(key) == true)
					{ waittinglist[key] = value; }
					else
					{ waittinglist.Add(key, value); }
					return true;
				}
				catch
				{ }
			}
			return false;
		}
    
		/// <summary>
		/// Non-forced removal of a two-reply entry whose first flag is set only clears that flag
		/// and keeps the entry for the second reply; forced removal always deletes. Returns false
		/// when the key is absent.
		/// </summary>
		public bool remove(ushort key, bool forced)
		{
			waittinglist_value temp;
			lock (waittinglist.SyncRoot)
			{
				try
				{
					if ( waittinglist.ContainsKey(key) == false)
						return false;
					temp = (waittinglist_value)waittinglist[key];
                    if (forced == false )
					{
						// Two-reply controls have a nonzero high nibble and a zero low nibble, or
						// are exactly 0x0f. Example: control 0x20 survives the first call with
						// first set to false and is deleted on the second; 0x21 is deleted at
						// once.
						if ((((temp.control & 0xF0) != 0) && ((temp.control & 0x0f) == 0)) || (temp.control == 0x0f))
						{
							if (temp.first == true)
							{
								temp.first = false;
								// The struct was copied out of the table, so the changed copy has
								// to be stored back.
								waittinglist[key] = temp;
								return true;
							}
						}
					}
					waittinglist.Remove(key);
					return true;
				}
				catch
				{ }
			}
			return false;
		}

		public bool modify(ushort key, waittinglist_value value)
		{
			lock (waittinglist.SyncRoot)
			{
				try
				{
					if (waittinglist.ContainsKey(key) == false)
						return false;
					waittinglist[key] = value;
                    return true;
				}
				catch
				{ }
			}
			return false;
		}

		public bool clear()
		{
			lock (waittinglist.SyncRoot)
			{
				try
				{
					waittinglist.Clear();
					return true;
				}
				catch
				{ }
			}
			return false;
		}

		/// <summary>
		/// Works in two passes: keys past their deadline are gathered without the lock (a table
		/// change during enumeration ends that pass early through the catch), then each is handled
		/// under the lock. Returns the number gathered.
		/// </summary>
		public int purge(int tick)
		{
			System.Collections.ArrayList expired = new System.Collections.ArrayList();

			try
			{
				foreach (ushort sequence in waittinglist.Keys)
				{
					waittinglist_value temp = (waittinglist_value)waittinglist[sequence];
					// Comparing the difference keeps working when TickCount wraps past
					// int.MaxValue; e.g. lifetime 1000 and tick 1200 give -200, so the entry is
					// expired.
					if (temp.lifetime - tick < 0)
					{
						expired.Add(sequence);
					}
				}
			}
			catch
			{}

			int rt = expired.Count;
			
			for (int i = 0; i < expired.Count; i++)
			{
				lock (waittinglist.SyncRoot)
				{
					// A reply may have taken the entry since it was gathered.
					if (!waittinglist.ContainsKey((ushort)expired[i]))
						continue;
					waittinglist_value value = (waittinglist_value)waittinglist[(ushort)expired[i]];
					if( value.waiter != null )
					{
						// The waiter is woken with a RES.TOUT response and empty data before the
						// entry is forcibly removed.
						value.waiter.set_response = new COM_buffer( (int)NUMERICS.ERRORS.RES.TOUT, new byte[0] );
						value.waiter.unlock();
					}
					remove((ushort)expired[i], true);
				}
			}
			expired.Clear();

			return rt;
		}
	}


	/// <summary>
	/// A value type, so any change made to a copy takes effect only once it is written back into
	/// the table.
	/// </summary>
	public struct waittinglist_value
	{
		public HIDcomminucator waiter;
		public byte control;
		public int lifetime;
		public bool first;

		public waittinglist_value(int time, HIDcomminucator me)
		{
			waiter = me;
			control = 0;
			lifetime = time;
			first = true;
		}
	}

	public class HID_recieve
	{
		Waittinglist waittinglist;
		Thread TH;
		USB_HID_port.SpecifiedDevice dev;
		byte HardR;
		byte SoftR;

		/// <summary>
		/// Starts the purge thread at construction; as a background thread it does not keep the
		/// process alive, and Dispose aborts it.
		/// </summary>
		public HID_recieve()
		{
			waittinglist = new Waittinglist();
			TH = new Thread(new ThreadStart(purge_wait));
			TH.IsBackground = true;
			TH.Start();
		}

		public void Dispose()
		{
			if (TH != null)
			{ TH.Abort(); }
			TH = null;

			if (waittinglist != null)
			{ waittinglist.clear(); }
		}

		public byte HardRevision
		{
			get { return HardR; }
			set { HardR = value; }
		}

		public byte SoftRevision
		{
			get { return SoftR; }
			set { SoftR = value; }
		}

		public USB_HID_port.SpecifiedDevice device
		{
			get
			{
				return dev;
			}
			set
			{
				dev = value;
			}
		}

		public Waittinglist getwaittinglist
		{
			get
			{ return waittinglist; }
		}

		public void data_alival(USB_HID_port.DataRecievedEventArgs args)
		{
			int length = args.data.Length;

			if (length >= 3)
			{
				// Byte 0 is the control code, bytes 1–2 the sequence high byte first, and the rest
				// is data; e.g. bytes 1 and 2 of 0x01 and 0x02 give sequence 258.
				ushort seq = (ushort)(args.data[1] * 256 + args.data[2]);
				byte[] data = new byte[length - 3];
				int i;
				for (i = 0; i < data.Length; i++)
				{ data[i] = args.data[i + 3]; }

				waittinglist_value temp = waittinglist.get_Value(seq);

				if (temp.waiter != null)
				{
					// The entry is removed before the waiter is woken, so purge cannot also time
					// it out afterwards; an entry purge took first already has its answer.
					if (!waittinglist.remove(seq, false)) return;
					temp.waiter.set_response = new COM_buffer(args.data[0], data);
					temp.waiter.unlock();
				}
			}
		}

		private void purge_wait()
		{
			while (true)
			{
				// Deadlines are checked every 100 ms, so a timeout can be reported up to about
				// that much later than the deadline.
				System.Threading.Thread.Sleep(100);
				if( waittinglist.count != 0 )
				{ waittinglist.purge(System.Environment.TickCount); }
			}
		}
	}
	/// <summary>
	/// HID の送受信パイプ。レポート：byte 0 レポートID、byte 1 ペイロード長、
	/// ペイロード：制御コード、シーケンス上位、下位、パルス時間（timeunit 単位）、データ。
	/// </summary>
	public class HIDcomminucator : Comminucator
	{
		HID_recieve reciever;
		/// <summary>
		/// Up to two replies can be pending; a third Release would exceed the maximum and throw
		/// SemaphoreFullException, which unlock swallows.
		/// </summary>
		Semaphore replies = new Semaphore(0, 2);

		public HIDcomminucator(HID_recieve reciever, object Lock, Settings S, int timeunit)
			: base(Lock, S, timeunit)
		{
			this.reciever = reciever;
		}

		//受信側から応答の到着を知らせる
		public void unlock()
		{
			try { replies.Release(); } catch (SemaphoreFullException) { }
		}

		protected override void send()
		{
			while (replies.WaitOne(0)) ;
			byte command = obuf.control;
			// 時間指定の移動（上位ニブルあり、下位ニブル 0）は終了時に２回目の応答が来る
			bool two = ((command & 0xF0) != 0 && (command & 0x0F) == 0) || command == 0x0f;
			int ms = two ? pulse_ms() : 0;
			USB_HID_port.SpecifiedDevice device = reciever.device;
			if (device == null)
			{
				// With no device set, the ILLEAGLE code is put in obuf and nothing is sent or
				// registered.
				obuf = new COM_buffer((byte)NUMERICS.ERRORS.COMMERR.ILLEAGLE, new byte[0]);
				return;
			}
			Waittinglist list = reciever.getwaittinglist;
			ushort seq = list.get_sequence;
			// The deadline is now plus 500 ms plus the pulse time, which is 0 for single-reply
			// commands.
			waittinglist_value value = new waittinglist_value(Environment.TickCount + 500 + ms, this);
			value.control = command;
			list.add(seq, value);

			byte[] report = new byte[6 + obuf.buffer.Length];
			// Counts the four header bytes plus the data; e.g. 3 data bytes make a 9-byte report
			// with 7 here, and report[0] stays 0.
			report[1] = (byte)(4 + obuf.buffer.Length);
			report[2] = command;
			report[3] = (byte)(seq >> 8);
			report[4] = (byte)(seq & 0xff);
			report[5] = (byte)obuf.interval;
			obuf.buffer.CopyTo(report, 6);
			lock (sendlock)
			{
				device.SendData(report);
			}
			if (!wait(replies, 500 + ms)) return;
			// A second wait happens only for a two-reply command whose first reply left REG in
			// obuf; otherwise the entry is removed forcibly so it does not wait until purge.
			if (two && obuf.control == (byte)NUMERICS.CONTROL.REG)
			{
				wait(replies, 500 + ms);
			}
			else
			{
				list.remove(seq, true);
			}
			// An ACCEPT answered with REG and at least two data bytes stores the hardware and
			// software revision bytes on the receiver, where GenericPort reads them.
			if (command == (byte)NUMERICS.USBCOM.ACCEPT && obuf.control == (byte)NUMERICS.CONTROL.REG && obuf.buffer.Length >= 2)
			{
				reciever.HardRevision = obuf.buffer[0];
				reciever.SoftRevision = obuf.buffer[1];
			}
		}
	}
}
