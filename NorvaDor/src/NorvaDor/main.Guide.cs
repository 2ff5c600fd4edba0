/*
 * Drives the main window's guiding controls. Direction buttons hold a switch on while pressed,
 * calibration runs on a background thread, lock-on has its own worker thread, and manual guiding
 * is a toggle. UI handlers and worker threads share the flags lockon, lockon_wait, lockon_pause,
 * tracking and leaned, and the LEAN buffers. Lock-on needs a finished calibration (leaned), and
 * starting a calibration first ends any lock-on. Button colours show state: DimGray is idle,
 * DarkRed is running, DarkOrange is waiting or offering a stored calibration, and Olive is a
 * paused lock-on.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace NorvaDor
{
	/// <summary>
	/// メイン・ウインドウ：手動制御、キャリブレーション、ロックオン、センタリング、手動ガイド
	/// </summary>
	public partial class main
	{
		private Thread leanThread;
		private Thread lockonThread;
		/// <summary>
		/// accel_on changes only after the controller accepts the ACCELERATION command.
		/// </summary>
		private bool accel_on = false;
		/// <summary>
		/// manual_on decides what tracking falls back to when lock-on or calibration ends.
		/// </summary>
		private bool manual_on = false;

		private void BTclear_all()
		{
			// Controls are touched directly rather than through SetBackColor, so this must run on
			// the UI thread.
			foreach (Control c in new Control[] { West, East, North, South, accel, Leanning, Lock_ON, manual })
			{
				c.BackColor = Color.DimGray;
				c.ForeColor = Color.White;
			}
		}

		private void stop_threads()
		{
			// Null or finished threads are skipped. Unlike Lock_on(false), this sends no UNLOCK
			// and leaves the button colour as it is.
			foreach (Thread th in new Thread[] { leanThread, lockonThread, releaseThread })
				if (th != null && th.IsAlive) th.Abort();
			lockon = lockon_wait = lockon_pause = false;
		}

		#region 手動制御

		public void moveC_MouseDown(object sender, MouseEventArgs e)
		{
			// The pressed control itself is sent, so the switch stays on until MouseUp sends
			// SW_OFF for the same control.
			ctrl.send((Control)sender, Controlor.SW_ON);
		}

		public void moveC_MouseUp(object sender, MouseEventArgs e)
		{
			ctrl.send((Control)sender, Controlor.SW_OFF);
		}

		public void accel_Click(object sender, EventArgs e)
		{
			bool on = !accel_on;
			// A failed send leaves both accel_on and the button colour unchanged.
			if (ctrl.send(on ? "ACCELERATION ON" : "ACCELERATION OFF", 0))
			{
				accel_on = on;
				SetBackColor("accel", on ? Color.DarkRed : Color.DimGray);
			}
		}

		#endregion

		#region キャリブレーション

		/// <summary>
		/// キャリブレーションの開始と中止。保存したキャリブレーションが示されているとき
		/// （DarkOrange）は、それを確かめるだけにする。
		/// </summary>
		public void Leanning_Click(object sender, EventArgs e)
		{
			// A click while the worker runs cancels it, then turns off all four direction switches
			// so none is left on after the abort.
			if (leanThread != null && leanThread.IsAlive)
			{
				leanThread.Abort();
				for (int i = 0; i <= 3; i++) ctrl.send(moveC[i], Controlor.SW_OFF);
				LeanningClear();
				return;
			}
			// Without a capture device and an open port the click does nothing.
			if (video.DScap == null || !port.isOpen) return;
			if (lockon || lockon_wait) Lock_on(false);
			// An orange button means offer_calibration loaded stored rates, and load_CAL keeps
			// those buffers so the worker only checks them. Otherwise all five buffers are rebuilt
			// empty.
			load_CAL = GetBackColor("Leanning") == Color.DarkOrange;
			if (!load_CAL)
			{
				for (int i = 0; i <= 4; i++) LEAN[i] = new Lean(this, i, S.current.leanningCount);
			}
			SetBackColor("Leanning", Color.DarkRed);
			leanThread = new Thread(new ThreadStart(ctrl.LeanningWorker));
			leanThread.IsBackground = true;
			leanThread.Start();
		}

		/// <summary>
		/// キャリブレーションを捨てて、ボタンを元に戻す
		/// </summary>
		public void LeanningClear()
		{
			// lean = 5 stops recording into any buffer. tracking falls back to what manual guiding
			// needs.
			lean = 5;
			leaned = false;
			load_CAL = false;
			tracking = manual_on;
			for (int i = 0; i <= 4; i++) LEAN[i] = new Lean(this, i, S.current.leanningCount);
			SetText("Leanning", LC.get_massage("ｷｬﾘﾌﾞﾚｰｼｮﾝ"));
			SetBackColor("Leanning", Color.DimGray);
			string[] names = { "西", "東", "北", "南" };
			for (int i = 0; i <= 3; i++)
			{
				SetText(moveC[i].Name, LC.get_massage(names[i]));
				SetBackColor(moveC[i].Name, Color.DimGray);
			}
		}

		/// <summary>
		/// キャリブレーション中、画像モニタがガイド星を追う
		/// </summary>
		public void pseudo_lockon()
		{
			tracking = true;
			position p = video.P.getnew();
			// Only a found star (non-negative coordinates) moves Old_track; otherwise it keeps its
			// last value.
			if (p.p.x >= 0 && p.p.y >= 0) video.Old_track = new Point((int)p.p.x, (int)p.p.y);
		}

		/// <summary>
		/// キャリブレーションの結果を設定に保存する
		/// </summary>
		public void save_lean()
		{
			rates r = S.current.myrates;
			for (int i = 0; i <= 3; i++)
			{
				r.Xspeed[i] = LEAN[i].B.Xspeed;
				r.Yspeed[i] = LEAN[i].B.Yspeed;
			}
			// One backlash per axis is kept, taken from buffers 1 and 3. offer_calibration gives
			// it back to both buffers of each pair through i / 2: buffers 0 and 1 get backlash[0],
			// buffers 2 and 3 get backlash[1].
			r.backlash[0] = LEAN[1].B.backlash;
			r.backlash[1] = LEAN[3].B.backlash;
			// Free-run drift and scale are read from buffer 0 only.
			r.Xfreerun = LEAN[0].B.Xfreerun;
			r.Yfreerun = LEAN[0].B.Yfreerun;
			r.scale = LEAN[0].B.scale;
			r.scopeRange = video.scopeRange;
			r.tel_EAST = S.current.cur_tel_EAST;
			S.save();
		}

		/// <summary>
		/// 保存したキャリブレーションを学習バッファに入れ、Leanning ボタンで示す
		/// </summary>
		private void offer_calibration()
		{
			rates r = S.current.myrates;
			// With scale 0 nothing is offered and the button stays grey.
			if (r.scale == 0) return;
			for (int i = 0; i <= 3; i++)
			{
				LEAN[i].B.Xspeed = r.Xspeed[i];
				LEAN[i].B.Yspeed = r.Yspeed[i];
				LEAN[i].B.backlash = r.backlash[i / 2];
				LEAN[i].B.Xfreerun = r.Xfreerun;
				LEAN[i].B.Yfreerun = r.Yfreerun;
				LEAN[i].B.scale = r.scale;
			}
			// Buffer 4 holds the free-run drift as its speeds.
			LEAN[4].B.Xspeed = r.Xfreerun;
			LEAN[4].B.Yspeed = r.Yfreerun;
			S.current.cur_tel_EAST = r.tel_EAST;
			SetBackColor("Leanning", Color.DarkOrange);
		}

		#endregion

		#region ロックオン

		public void Lock_ON_Click(object sender, EventArgs e)
		{
			if (lockon || lockon_wait)
			{
				Lock_on(false);
				return;
			}
			if (!leaned) return;
			// The current average brightness becomes the reference that lockon_worker uses to
			// detect a dimmed star.
			lockon_dB = video.P.getaverage(S, 1, 0).dB;
			Lock_on(true);
		}

		/// <summary>
		/// ロックオンの開始と終了。No_wait でなければ星が落ち着くまで待ってから補正する。
		/// 準備のできたメトカーフ追尾は、ここで追尾中になる。
		/// </summary>
		public void Lock_on(bool on)
		{
			if (on)
			{
				if (!leaned) return;
				// Resetting the lock point to the image centre discards any dither offset.
				CenterPoint = new point(CapturedPicBox.Width / 2, CapturedPicBox.Height / 2);
				lockon_pause = false;
				// No_wait skips the settle phase once and is then cleared, so the next lock-on
				// waits again.
				lockon = No_wait;
				lockon_wait = !No_wait;
				No_wait = false;
				tracking = true;
				metcalfe m = video.mtcf;
				// A ready Metcalfe run starts here from the scope centre and the current time.
				if (m.metcalfemode == (int)metcalfe_data.mode.ready)
				{
					m.startpoint = video.ScopeCenter;
					m.starttime = DateTime.Now;
					m.metcalfemode = (int)metcalfe_data.mode.guide;
				}
				ctrl.send("LOCKON", 0);
				SetBackColor("Lock_ON", lockon ? Color.DarkRed : Color.DarkOrange);
				// A worker still alive from an earlier lock-on sees the flags again after its
				// sleep, so no second loop is started.
				if (lockonThread == null || !lockonThread.IsAlive)
				{
					lockonThread = new Thread(new ThreadStart(lockon_worker));
					lockonThread.IsBackground = true;
					lockonThread.Start();
				}
			}
			else
			{
				// UNLOCK is sent only if lock-on or its wait was actually active.
				bool was = lockon || lockon_wait;
				lockon = lockon_wait = lockon_pause = false;
				tracking = manual_on;
				// Guiding Metcalfe drops back to ready, so the next lock-on restarts it from a new
				// point.
				if (video.mtcf.metcalfemode == (int)metcalfe_data.mode.guide)
					video.mtcf.metcalfemode = (int)metcalfe_data.mode.ready;
				if (was) ctrl.send("UNLOCK", 0);
				SetBackColor("Lock_ON", Color.DimGray);
			}
		}

		/// <summary>
		/// ControlPeriod 秒ごとにガイド星の平均位置を CenterPoint へ戻す。星が lockon_dB の
		/// Contrast_rate 倍より暗ければ、戻るまで休む（lockon_pause）。
		/// </summary>
		private void lockon_worker()
		{
			// last holds the previous average for the settle test.
			position last = video.P.getaverage(S, 1, 0);
			while (lockon || lockon_wait)
			{
				Thread.Sleep((int)(S.current.ControlPeriod * 1000));
				// Rechecked after the sleep so a stop during the sleep sends no further move.
				if (!lockon && !lockon_wait) break;
				if (video.mtcf.metcalfemode == (int)metcalfe_data.mode.guide)
				{
					Point where = video.mtcf.getWhereNow();
					// A zero offset sends no scope move.
					if (where.X != 0 || where.Y != 0) video.move_scope(where.X, where.Y);
				}
				position pos = video.P.getaverage(S, 1, 0);
				// No star (negative x) or brightness below the reference times Contrast_rate
				// counts as dim. For example, with lockon_dB 1.0 and Contrast_rate 0.5, a reading
				// of 0.4 pauses corrections.
				bool dim = pos.p.x < 0 || pos.dB < lockon_dB * S.current.Contrast_rate;
				// SetBackColor is called only when lockon_pause actually flips.
				if (dim != lockon_pause)
				{
					lockon_pause = dim;
					SetBackColor("Lock_ON", dim ? Color.Olive : (lockon ? Color.DarkRed : Color.DarkOrange));
				}
				if (dim) continue;
				// Two successive averages within Xdotthreshold end the wait. A previous reading
				// without a star never does.
				if (lockon_wait)
				{
					// 星が落ち着くまで待つ
					if (last.p.x >= 0 && ctrl.distance(last.p, pos.p) <= S.current.Xdotthreshold)
					{
						lockon_wait = false;
						lockon = true;
						SetBackColor("Lock_ON", Color.DarkRed);
					}
					last = pos;
					continue;
				}
				// Reached only when locked, not waiting and not dim.
				ctrl.moveTOpoint(CenterPoint, pos.p);
			}
		}

		#endregion

		#region センタリングと手動ガイド

		public void Centering_Click(object sender, EventArgs e)
		{
			video.get_Brightest();
		}

		/// <summary>
		/// 手動ガイド：画像モニタはスコープを動かさずに星を追い、移動ボタンでガイドする
		/// </summary>
		public void manual_Click(object sender, EventArgs e)
		{
			// Turning manual on starts tracking at once. Turning it off stops tracking only when
			// lock-on is not using it.
			manual_on = !manual_on;
			SetBackColor("manual", manual_on ? Color.DarkRed : Color.DimGray);
			if (manual_on) pseudo_lockon();
			else if (!lockon && !lockon_wait) tracking = false;
		}

		/// <summary>
		/// 制御装置とのセッションを BYE で終える
		/// </summary>
		public void bye()
		{
			// Lock-on is ended first so any UNLOCK goes out before BYE and the port closes.
			Lock_on(false);
			ctrl.send("BYE", 0);
			port.close_port();
		}

		#endregion
	}
}
