/*
 * Builds and runs the main window. On load it creates the settings, language, calibration buffers,
 * video window, controller port and remote link, then offers a stored calibration and opens the
 * last controller. SetText, SetBackColor and GetBackColor reach controls by name and marshal to
 * the UI thread, so the guiding and release workers can call them. A status timer refreshes star
 * position, link state and which control groups are enabled. send_command wraps one
 * command/response exchange with the port and returns an error-code buffer instead of throwing. A
 * capture worker asks the UI thread for each video frame.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace NorvaDor
{
	/// <summary>
	/// 見出しを GroupTitle で変えるグループボックス
	/// </summary>
	public class TitledGroupBox : GroupBox
	{
		public string GroupTitle
		{
			get { return Text; }
			set
			{
				// Off the UI thread the title is set through BeginInvoke, so the new text may
				// appear after the setter returns.
				if (InvokeRequired) BeginInvoke(new Action(delegate { Text = value; }));
				else Text = value;
			}
		}
	}

	/// <summary>
	/// メイン・ウインドウ
	/// </summary>
	public partial class main : Form
	{
		public Setting S;
		public Language LC;
		/// <summary>
		/// save_lean reads direction speeds from buffers 0–3, and offer_calibration also fills
		/// buffer 4 with the free-run drift.
		/// </summary>
		public Lean[] LEAN = new Lean[5];
		public Video video;
		public GenericPort port;
		public Controlor ctrl;
		internal Remote remote;

		/// <summary>制御装置の時間単位（ms）。Lean の速度は ms あたりなので、パルス時間も ms で数える。</summary>
		public double minimumcontrolunit = timeunit;
		/// <summary>
		/// Also passed to GenericPort in make_port, so the port and the pulse timing count in the
		/// same unit.
		/// </summary>
		const int timeunit = 5;

		public string my_voice = "";
		public Control[] moveC;

		/// <summary>映像が記録する学習バッファ（5 で記録しない）</summary>
		public int lean = 5;
		/// <summary>
		/// Lock-on refuses to start while this is false; LeanningClear resets it.
		/// </summary>
		public bool leaned = false;
		public bool load_CAL = false;
		public bool lockon = false;
		/// <summary>
		/// lockon_wait is set before the star settles, lockon while correcting, and lockon_pause
		/// while the star is too dim; lockon_worker moves a wait to lockon once the star settles.
		/// </summary>
		public bool lockon_wait = false;
		public bool lockon_pause = false;
		/// <summary>
		/// Stays true while either lock-on or manual guiding still needs it.
		/// </summary>
		public bool tracking = false;
		/// <summary>
		/// A one-shot request for lock-on without the settle wait; Lock_on clears it.
		/// </summary>
		public bool No_wait = false;
		/// <summary>
		/// Reference brightness taken at lock-on.
		/// </summary>
		public double lockon_dB = 0;
		/// <summary>ガイド星を置く点（スコープ画像の座標）</summary>
		public point CenterPoint;

		private Thread captureThread;

		public ListWindow CMDMON;
		/// <summary>
		/// The control log window exists only while S.ControlLog is on.
		/// </summary>
		public ListWindow Control;

		public main()
		{
			InitializeComponent();
		}

		private void main_Load(object sender, EventArgs e)
		{
			// Settings and language come first because every later step reads S.current or goes
			// through LC. LEAN must exist before offer_calibration fills it.
			S = new Setting();
			my_voice = S.current.my_voice;
			LC = new Language();
			LC.load_massage(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "language.txt"));
			this.Text = Language.get_string("α-SGRⅢ");
			convert_controls(this.Controls);
			convert2(menuStrip.Items, true);
			convert2(statusStrip.Items, false);

			// This order (West, East, North, South, accel) gives the indices used by LeanningClear
			// and the calibration loops.
			moveC = new Control[] { West, East, North, South, accel };
			for (int i = 0; i <= 4; i++) LEAN[i] = new Lean(this, i, S.current.leanningCount);
			CenterPoint = new point(CapturedPicBox.Width / 2, CapturedPicBox.Height / 2);
			BTclear_all();

			video = new Video(this);
			video.Show();
			fill_videos();

			// The port is built before Controlor, and the release controls and stored calibration
			// are loaded after both.
			make_port();
			ctrl = new Controlor(this);
			remote = new Remote(this);
			load_release();
			offer_calibration();

			Rectangle area = Screen.PrimaryScreen.WorkingArea;
			Shrink.do_it(this);
			// A ratio is passed only for a dimension larger than the working area, and 0
			// otherwise. For example, a form 900 high on a 720-high area gives 0.8.
			Shrink.LOOX(this, Height > area.Height ? (double)area.Height / Height : 0, Width > area.Width ? (double)area.Width / Width : 0);

			statusTimer.Start();
			// An empty path opens the stored controller or the first one found.
			port_open("");
		}

		private void main_FormClosing(object sender, FormClosingEventArgs e)
		{
			// The timer is stopped first so no tick touches the port or video while they are torn
			// down.
			statusTimer.Stop();
			// Workers are stopped before the port is closed.
			stop_threads();
			if (remote != null) remote.abort();
			if (video != null)
			{
				video.Video_FormClosing(this, new FormClosingEventArgs(CloseReason.ApplicationExitCall, false));
				if (video.DScap != null) video.DScap.Dispose();
			}
			// Sequence values are put into S.current before S.save writes it.
			save_release();
			if (port != null)
			{
				if (port.isOpen) port.close_port();
				port.Dispose();
			}
			S.save();
		}

		private void menuExit_Click(object sender, EventArgs e)
		{
			Close();
		}

		#region 表示の翻訳と更新

		private void convert_controls(Control.ControlCollection controls)
		{
			foreach (Control c in controls)
			{
				// Empty text is left alone; the recursion reaches controls nested in containers.
				if (c.Text != "") c.Text = LC.get_massage(c.Text);
				convert_controls(c.Controls);
			}
		}

		/// <summary>
		/// メニューの文字列を辞書で置き換える（sub のときはサブメニューも）
		/// </summary>
		public void convert2(ToolStripItemCollection items, bool sub)
		{
			foreach (ToolStripItem item in items)
			{
				if (item.Text != "") item.Text = LC.get_massage(item.Text);
				ToolStripDropDownItem dropdown = item as ToolStripDropDownItem;
				// Only the menu strip passes true; status strip items are converted without going
				// into submenus.
				if (sub && dropdown != null) convert2(dropdown.DropDownItems, true);
			}
		}

		private Control find(string name)
		{
			// All descendants are searched and the first match wins. An unknown name gives null,
			// which the callers ignore.
			Control[] c = this.Controls.Find(name, true);
			return c.Length > 0 ? c[0] : null;
		}

		/// <summary>
		/// 名前で探したコントロールに文字列を出す（どのスレッドからでもよい）
		/// </summary>
		public void SetText(string name, string text)
		{
			if (InvokeRequired)
			{
				// Re-posts itself to the UI thread and returns at once, so worker threads never
				// block here.
				BeginInvoke(new Action<string, string>(SetText), name, text);
				return;
			}
			Control c = find(name);
			if (c != null) c.Text = text;
		}

		public void SetBackColor(string name, Color color)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new Action<string, Color>(SetBackColor), name, color);
				return;
			}
			Control c = find(name);
			if (c != null) c.BackColor = color;
		}

		public Color GetBackColor(string name)
		{
			if (InvokeRequired)
			{
				// Unlike the setters, this uses Invoke and blocks until the UI thread returns the
				// colour; a missing control gives Color.Empty.
				return (Color)Invoke(new Func<string, Color>(GetBackColor), name);
			}
			Control c = find(name);
			return c != null ? c.BackColor : Color.Empty;
		}

		private void statusTimer_Tick(object sender, EventArgs e)
		{
			if (video != null && video.P != null)
			{
				position p = video.P.getaverage(S, 1, 0);
				// A negative x means no star was found.
				labelPosition.Text = p.p.x < 0 ? LC.get_massage("星がありません") :
					"X " + p.p.x.ToString("0.0") + "  Y " + p.p.y.ToString("0.0") + "\r\n" + LC.get_massage("明るさ") + " " + p.dB.ToString("0.000");
			}
			bool open = port != null && port.isOpen;
			labelLink.Text = ((GenericPort.Which)S.current.IOtype).ToString() + " " +
				(open ? port.DevicePath + " " + LC.get_massage("接続中") : LC.get_massage("未接続"));
			// The manual switches need an open port; autoguiding also needs a capture device.
			switch_group.Enabled = open;
			autoguide_group.Enabled = open && video != null && video.DScap != null;
			menuHID.Checked = S.current.IOtype == (int)GenericPort.Which.HID;
			menuCOM.Checked = S.current.IOtype == (int)GenericPort.Which.COM;
			menuASCOM.Checked = S.current.IOtype == (int)GenericPort.Which.ASCOM;
			refresh_release();
		}

		#endregion

		#region 制御装置

		private void make_port()
		{
			// Any previous port is closed and disposed before a new one is built for the current
			// IOtype.
			if (port != null)
			{
				if (port.isOpen) port.close_port();
				port.Dispose();
			}
			port = new GenericPort(S.current.IOtype, S.current, timeunit);
		}

		/// <summary>
		/// 制御装置を開く：path が空なら保存した装置、開けなければ検索で最初に見つかった装置。
		/// 開いた装置は設定に保存する。
		/// </summary>
		public bool port_open(string path)
		{
			if (path == "") path = S.current.COMport;
			// An empty stored path goes straight to searching.
			bool opened = path != "" && port.open_port(path);
			if (!opened)
			{
				// Falls back to the first device the search finds.
				ArrayList found = port.get_ports(8);
				if (found.Count > 0)
				{
					path = (string)found[0];
					opened = port.open_port(path);
				}
			}
			// Only a successful open overwrites the stored path.
			if (opened) S.current.COMport = path;
			return opened;
		}

		private void menuIOtype_Click(object sender, EventArgs e)
		{
			// Each I/O type menu item carries its GenericPort.Which value as an int in Tag.
			int which = (int)((ToolStripMenuItem)sender).Tag;
			if (port != null && port.isOpen) port.close_port();
			S.current.IOtype = which;
			// Clearing COMport makes the next open search, unless the ASCOM chooser fills it.
			S.current.COMport = "";
			if (which == (int)GenericPort.Which.ASCOM)
			{
				// ASCOM のドライバはドライバ選択で決める
				try
				{
					b_SGR.Utilities chooser = new b_SGR.Utilities(Setting.addin_path() + @"\ASCOMbridge.dll");
					S.current.COMport = chooser.Choose(S.current.COMport);
				}
				catch (Exception ex)
				{
					// After a chooser error COMport stays empty and the port is still rebuilt.
					MSGBOX.Show(ex.Message, this.Text, MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_Warning, my_voice), this);
				}
			}
			make_port();
			port_open("");
		}

		private void menuScan_Click(object sender, EventArgs e)
		{
			// Old entries are removed from the end backwards.
			for (int i = menuScan.DropDownItems.Count - 1; i >= 0; i--) menuScan.DropDownItems.RemoveAt(i);
			// The port is closed before scanning; picking an entry reopens it through port_open.
			if (port.isOpen) port.close_port();
			foreach (string unit in port.get_ports(8))
			{
				ToolStripItem item = menuScan.DropDownItems.Add(unit);
				item.Click += new EventHandler(delegate (object s, EventArgs a) { port_open(((ToolStripItem)s).Text); });
			}
			if (menuScan.DropDownItems.Count == 0)
				MSGBOX.Show(LC.get_massage("制御装置が見つかりません。"), this.Text, MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_Information, my_voice), this);
			else
				menuScan.ShowDropDown();
		}

		private void menuOpen_Click(object sender, EventArgs e)
		{
			if (!port_open(""))
				MSGBOX.Show(LC.get_massage("制御装置が見つかりません。"), this.Text, MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_Information, my_voice), this);
		}

		private void menuClose_Click(object sender, EventArgs e)
		{
			stop_threads();
			port.close_port();
		}

		/// <summary>
		/// コマンドを送って応答を待つ。ポートが開いていなければ、パイプがなければエラーコード。
		/// </summary>
		public COM_buffer send_command(COM_buffer command)
		{
			// Every failure comes back as an error code in an empty response rather than as an
			// exception, so callers check the code.
			if (port == null || !port.isOpen)
				return new COM_buffer((byte)NUMERICS.ERRORS.COMMERR.ILLEAGLE, new byte[0]);
			// The pipe taken here is returned in finally on every path, including busy and
			// exceptions.
			object pipe = port.alocate_pipe();
			if (pipe == null)
				return new COM_buffer((byte)NUMERICS.ERRORS.COMMERR.PIPE, new byte[0]);
			try
			{
				using (ManualResetEvent wake = new ManualResetEvent(false))
				{
					port.Set_command(pipe, command);
					// The event is handed to start and disposed when the exchange ends. A refused
					// start is reported as BUSY.
					if (!port.start(pipe, wake))
						return new COM_buffer((byte)NUMERICS.ERRORS.COMMERR.BUSY, new byte[0]);
					return port.Get_response(pipe);
				}
			}
			catch
			{
				return new COM_buffer((byte)NUMERICS.ERRORS.COMMERR.EXCEPTION, new byte[0]);
			}
			finally
			{
				port.release_pipe(pipe);
			}
		}

		#endregion

		#region ビデオ

		private void fill_videos()
		{
			ArrayList devices = video.get_videos();
			// A null device list leaves the menu unchanged.
			if (devices == null) return;
			int i = 0;
			foreach (DShow.Device.DsDevice device in devices)
			{
				ToolStripMenuItem item = new ToolStripMenuItem(device.Name);
				item.Click += new EventHandler(delegate (object s, EventArgs a) { video.Video_start((ToolStripMenuItem)s); });
				// Devices are inserted from the top in order, ahead of the items already in
				// cmVideo.
				cmVideo.DropDownItems.Insert(i++, item);
				// The device whose name matches the stored VIDEOname starts at once.
				if (device.Name == S.current.VIDEOname) video.Video_start(item);
			}
		}

		/// <summary>
		/// メニュー M が parent の何番目か（ビデオ・デバイスの番号）
		/// </summary>
		public int index(ToolStripMenuItem M, ToolStripMenuItem parent)
		{
			return parent.DropDownItems.IndexOf(M);
		}

		public void video_hasCrossbar(bool has)
		{
			menuCrossbar.Enabled = has;
		}

		private void menuCrossbar_Click(object sender, EventArgs e)
		{
			if (video.DScap != null) video.DScap.showCrossbarDialog(this);
		}

		/// <summary>
		/// 取り込みループ：CuptureInterval ms ごとに UI スレッドで１フレーム取り込む
		/// </summary>
		public void cuptureloop_start()
		{
			// A second call while the loop runs does nothing.
			if (captureThread != null && captureThread.IsAlive) return;
			captureThread = new Thread(new ThreadStart(capture_worker));
			captureThread.IsBackground = true;
			captureThread.Start();
		}

		private void capture_worker()
		{
			while (!IsDisposed && video.DScap != null)
			{
				try
				{
					// Capture runs on the UI thread through Invoke, and the worker waits for each
					// frame before sleeping.
					Invoke(new Action(delegate { if (video.DScap != null) video.DScap.Capture(); }));
				}
				catch (ObjectDisposedException)
				{
					// Closing the form makes Invoke throw, and either exception ends the loop.
					break;
				}
				catch (InvalidOperationException)
				{
					break;
				}
				Thread.Sleep(S.current.CuptureInterval);
			}
		}

		/// <summary>
		/// 保存したダーク画像を読み、取り込みで毎フレームから引かせる（なければ引かない）
		/// </summary>
		public void get_holes()
		{
			if (video.DScap == null) return;
			string file = Setting.xml_path() + S.current.DarkImage;
			Bitmap dark = null;
			if (S.current.DarkImage != "" && File.Exists(file))
			{
				// The file image is copied and the loaded Bitmap disposed at once, so the file is
				// not kept open.
				using (Bitmap b = new Bitmap(file)) dark = new Bitmap(b);
			}
			Bitmap old = video.DScap.dark;
			// The new dark is set before the old one is disposed, so capture never sees a disposed
			// image.
			video.DScap.dark = dark;
			if (old != null) old.Dispose();
		}

		private void menuDark_Click(object sender, EventArgs e)
		{
			if (video.DScap == null) return;
			// ダークを引かないフレームを保存する
			video.DScap.dark = null;
			video.DScap.Capture();
			video.get_DarkImage();
			// Reloading the stored dark makes later frames subtracted again.
			get_holes();
		}

		private void menuMonitor_Click(object sender, EventArgs e)
		{
			video.Show();
			video.Activate();
		}

		#endregion

		#region 窓

		private void menuCMDMON_Click(object sender, EventArgs e)
		{
			// A closed window has been disposed, so a new one is made when needed.
			if (CMDMON == null || CMDMON.IsDisposed) CMDMON = new ListWindow(LC.get_massage("コマンドモニタ"));
			CMDMON.Show();
		}

		private void menuCtrlLog_Click(object sender, EventArgs e)
		{
			S.ControlLog = !S.ControlLog;
			menuCtrlLog.Checked = S.ControlLog;
			if (S.ControlLog)
			{
				if (Control == null || Control.IsDisposed) Control = new ListWindow(LC.get_massage("制御ログ"));
				Control.Show();
			}
			else if (Control != null)
			{
				Control.Close();
				Control = null;
			}
		}

		/// <summary>
		/// リモート接続の状態を表示する
		/// </summary>
		public void remote_state(bool connected)
		{
			if (InvokeRequired)
			{
				// Re-posts itself to the UI thread with BeginInvoke, so the remote link can report
				// from any thread without waiting.
				BeginInvoke(new Action<bool>(remote_state), connected);
				return;
			}
			labelRemote.Text = LC.get_massage(connected ? "リモート接続中" : "リモート待機");
			labelRemote.BackColor = connected ? Color.DarkOrange : SystemColors.Control;
		}

		#endregion
	}
}
