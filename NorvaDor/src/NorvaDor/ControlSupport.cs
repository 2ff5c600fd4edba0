/*
 * Holds small state objects passed to and from worker threads, a per-correction log record with
 * one-line text formatting, and a list window. drive_params and move_params carry a thread and its
 * inputs, plus result fields for the thread to fill in. controllog pairs the start and target
 * points with per-axis details. ListWindow accepts lines from any thread by re-posting ADD to its
 * own UI thread and keeps at most 1000 lines.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace NorvaDor
{
	/// <summary>
	/// 軸制御スレッドの引数と結果
	/// </summary>
	public class drive_params
	{
		public Thread th;
		public Lean L;
		public double time;		// ms
		public bool Bypass;
		public controllog ctrllog;
		public bool returncode;
		public bool lastBLend;

		public drive_params(Thread th, Lean L, double time, bool Bypass, controllog ctrllog)
		{
			this.th = th;
			this.L = L;
			this.time = time;
			this.Bypass = Bypass;
			this.ctrllog = ctrllog;
		}
	}

	/// <summary>
	/// 移動ボタンの状態
	/// </summary>
	public class move_params
	{
		public Thread th;
		public Control send_control;
		public int command_interval;
		public bool still;				// ラッチ中
		public bool controlThreadinfo;	// 最後の送信結果

		public move_params(Thread th, Control send_control, int command_interval, bool still)
		{
			this.th = th;
			this.send_control = send_control;
			this.command_interval = command_interval;
			this.still = still;
		}
	}

	/// <summary>
	/// 補正１回の記録
	/// </summary>
	public class controllog
	{
		public class axis
		{
			public int direction;
			public double distance;
			public double time;
			public double vfactor;
			public int commandtime;
			public double backlash;
			public bool resulte;

			/// <summary>
			/// Fields are joined by single spaces with fixed decimals, e.g. distance 1.234 becomes
			/// "1.23" and time 0.5 becomes "0.500".
			/// </summary>
			public override string ToString()
			{
				return direction + " " + distance.ToString("0.00") + " " + time.ToString("0.000") + " " +
					vfactor.ToString("0.00") + " " + commandtime + " " + backlash.ToString("0.0") + " " + resulte;
			}
		}

		/// <summary>
		/// Set when the object is created, so the logged time is construction time, not the time
		/// the record is written out.
		/// </summary>
		public DateTime when = DateTime.Now;
		public point from;
		public point to;
		public axis Xaxis = new axis();
		public axis Yaxis = new axis();

		public override string ToString()
		{
			return when.ToString("HH:mm:ss") + " (" + from.x.ToString("0.0") + "," + from.y.ToString("0.0") + ")->(" +
				to.x.ToString("0.0") + "," + to.y.ToString("0.0") + ") X[" + Xaxis + "] Y[" + Yaxis + "]";
		}
	}

	/// <summary>
	/// 一覧表示の窓（コマンドモニタと制御ログ）：どのスレッドからでも追加できる
	/// </summary>
	public class ListWindow : Form
	{
		private ListBox list = new ListBox();

		public ListWindow(string title)
		{
			list.Dock = DockStyle.Fill;
			list.Font = new Font(FontFamily.GenericMonospace, 8F);
			this.Controls.Add(list);
			this.ClientSize = new Size(480, 200);
			this.Text = title;
			this.ShowInTaskbar = false;
		}

		public int Count
		{
			get { return list.Items.Count; }
		}

		public void ADD(string line)
		{
			// Lines arriving after the window is closed are dropped instead of calling BeginInvoke
			// on a disposed control.
			if (IsDisposed) return;
			if (InvokeRequired)
			{
				BeginInvoke(new Action<string>(ADD), line);
				return;
			}
			// The oldest line is removed once 1000 are held, so the list never grows past 1000
			// entries.
			if (list.Items.Count >= 1000) list.Items.RemoveAt(0);
			list.Items.Add(line);
			// Scrolls so the newest line stays visible.
			list.TopIndex = list.Items.Count - 1;
		}

		public void Add(controllog log)
		{
			ADD(log.ToString());
		}
	}
}
