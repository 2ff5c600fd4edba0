/*
 * A background worker thread runs the subclass's send() once for each start() call, while the
 * caller blocks on its own event until the worker signals back. The obuf buffer carries the
 * command in and the response out. It is replaced with an error code when send() throws or wait()
 * times out. Dispose() wakes a waiting caller with ABORT before stopping the thread.
 */
using System;
using System.Threading;

namespace NorvaDor
{
	/// <summary>
	/// HID と COM の送受信パイプの共通部分（ASCOMcomminucator と同じ作り）。
	/// start() で作業スレッドが send() を行い、応答が届くまで呼び出し側を待たせる。
	/// </summary>
	public abstract class Comminucator
	{
		protected object sendlock;
		protected Settings CurS;
		protected int timeunit;

		//送受信値
		protected COM_buffer obuf = new COM_buffer();

		private bool Alive = true;
		private bool inUse;
		private volatile bool threadlock_flag;
		private ManualResetEvent threadlock;
		private ManualResetEvent parentlock;
		private Thread TH;

		protected Comminucator(object Lock, Settings S, int timeunit)
		{
			sendlock = Lock;
			CurS = S;
			this.timeunit = timeunit;
			threadlock = new ManualResetEvent(false);
			TH = new Thread(new ThreadStart(thread_worker));
			TH.IsBackground = true;
			TH.Start();
		}

		public void Dispose()
		{
			if (parentlock != null)
			{
				obuf.control = (byte)NUMERICS.ERRORS.COMERR.ABORT;
				try { parentlock.Set(); } catch { }
			}
			Alive = false;
			TH.Abort();
			threadlock.Close();
		}

		//属性　使用済み属性
		public bool alocate
		{
			get { return inUse; }
			set { inUse = value; }
		}

		//属性　送信バッファ
		public COM_buffer set_command
		{
			set { obuf = value; }
		}

		//属性　受信バッファ
		public COM_buffer get_response
		{
			get { return obuf; }
		}

		//属性　受信側から応答を書き込む
		public COM_buffer set_response
		{
			set { obuf = value; }
		}

		//属性　処理中かどうかを判定
		public bool busy
		{
			get { return threadlock_flag; }
		}

		//データ送信開始：応答（またはタイムアウト）まで待つ
		public bool start(ManualResetEvent wakeme)
		{
			if (threadlock_flag == true)
			{
				return false;
			}
			parentlock = wakeme;
			// The caller's event is reset before the worker is released, so a signal left over
			// from an earlier command cannot end this wait early.
			wakeme.Reset();
			bool b = threadlock.Set();
			if (b)
				wakeme.WaitOne();
			return b;
		}

		private void thread_worker()
		{
			while (Alive)
			{
				threadlock.WaitOne();
				threadlock_flag = true;
				try
				{
					send();
				}
				catch (ThreadAbortException)
				{
					throw;
				}
				catch
				{
					// Any other exception still becomes a response, so the caller below is always
					// woken.
					obuf = new COM_buffer((byte)NUMERICS.ERRORS.COMMERR.EXCEPTION, new byte[0]);
				}
				// The event is manual-reset, so without this the loop would run send() again at
				// once.
				threadlock.Reset();
				threadlock_flag = false;
				// Taken before waking the caller, who may start the next command at once.
				ManualResetEvent parent = parentlock;
				parentlock = null;
				try
				{
					if (parent != null)
						parent.Set();
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// 1 コマンドを送り、応答を obuf に残す（control が REG なら成功）
		/// </summary>
		protected abstract void send();

		/// <summary>
		/// パルス時間（ms）：上位ビットが立っていれば ms、そうでなければ timeunit 単位
		/// </summary>
		protected int pulse_ms()
		{
			// For example, interval 0x80000064 gives 100 ms, and interval 20 with timeunit 5 also
			// gives 100 ms.
			if (((uint)obuf.interval & 0x80000000) != 0)
				return obuf.interval & 0x7fffffff;
			return obuf.interval * timeunit;
		}

		/// <summary>
		/// 応答待ち：受信側かタイムアウト監視スレッドが起こす。念のための上限付き。
		/// </summary>
		protected bool wait(WaitHandle reply, int ms)
		{
			// The 2000 ms margin over the pulse time lets a late reply still count.
			if (reply.WaitOne(ms + 2000))
				return true;
			obuf = new COM_buffer((byte)NUMERICS.ERRORS.RES.NONE, new byte[0]);
			return false;
		}
	}
}
