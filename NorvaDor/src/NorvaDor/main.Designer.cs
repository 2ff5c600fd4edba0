namespace NorvaDor
{
	partial class main
	{
		private System.ComponentModel.IContainer components = null;

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.menuStrip = new System.Windows.Forms.MenuStrip();
			this.menuFile = new System.Windows.Forms.ToolStripMenuItem();
			this.menuExit = new System.Windows.Forms.ToolStripMenuItem();
			this.menuLink = new System.Windows.Forms.ToolStripMenuItem();
			this.menuHID = new System.Windows.Forms.ToolStripMenuItem();
			this.menuCOM = new System.Windows.Forms.ToolStripMenuItem();
			this.menuASCOM = new System.Windows.Forms.ToolStripMenuItem();
			this.menuLinkSep = new System.Windows.Forms.ToolStripSeparator();
			this.menuScan = new System.Windows.Forms.ToolStripMenuItem();
			this.menuOpen = new System.Windows.Forms.ToolStripMenuItem();
			this.menuClose = new System.Windows.Forms.ToolStripMenuItem();
			this.cmVideo = new System.Windows.Forms.ToolStripMenuItem();
			this.menuVideoSep = new System.Windows.Forms.ToolStripSeparator();
			this.menuCrossbar = new System.Windows.Forms.ToolStripMenuItem();
			this.menuDark = new System.Windows.Forms.ToolStripMenuItem();
			this.menuMonitor = new System.Windows.Forms.ToolStripMenuItem();
			this.menuView = new System.Windows.Forms.ToolStripMenuItem();
			this.menuCMDMON = new System.Windows.Forms.ToolStripMenuItem();
			this.menuCtrlLog = new System.Windows.Forms.ToolStripMenuItem();
			this.CapturedPicBox = new System.Windows.Forms.PictureBox();
			this.position_group = new NorvaDor.TitledGroupBox();
			this.labelPosition = new System.Windows.Forms.Label();
			this.labelScope = new System.Windows.Forms.Label();
			this.textBoxscopeRange = new System.Windows.Forms.TextBox();
			this.switch_group = new System.Windows.Forms.GroupBox();
			this.North = new System.Windows.Forms.Button();
			this.West = new System.Windows.Forms.Button();
			this.accel = new System.Windows.Forms.Button();
			this.East = new System.Windows.Forms.Button();
			this.South = new System.Windows.Forms.Button();
			this.autoguide_group = new System.Windows.Forms.GroupBox();
			this.Leanning = new System.Windows.Forms.Button();
			this.Lock_ON = new System.Windows.Forms.Button();
			this.manual = new System.Windows.Forms.Button();
			this.Centering = new System.Windows.Forms.Button();
			this.release_group = new System.Windows.Forms.GroupBox();
			this.labelCount = new System.Windows.Forms.Label();
			this.RELcount = new System.Windows.Forms.NumericUpDown();
			this.labelExposure = new System.Windows.Forms.Label();
			this.RELexposure = new System.Windows.Forms.NumericUpDown();
			this.labelInterval = new System.Windows.Forms.Label();
			this.RELinterval = new System.Windows.Forms.NumericUpDown();
			this.RELaddin = new System.Windows.Forms.ComboBox();
			this.release = new System.Windows.Forms.Button();
			this.pause = new System.Windows.Forms.Button();
			this.labelRelease = new System.Windows.Forms.Label();
			this.statusStrip = new System.Windows.Forms.StatusStrip();
			this.labelLink = new System.Windows.Forms.ToolStripStatusLabel();
			this.labelRemote = new System.Windows.Forms.ToolStripStatusLabel();
			this.statusTimer = new System.Windows.Forms.Timer(this.components);
			this.menuStrip.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.CapturedPicBox)).BeginInit();
			this.position_group.SuspendLayout();
			this.switch_group.SuspendLayout();
			this.autoguide_group.SuspendLayout();
			this.release_group.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.RELcount)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.RELexposure)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.RELinterval)).BeginInit();
			this.statusStrip.SuspendLayout();
			this.SuspendLayout();
			// 
			// menuStrip
			// 
			this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.menuFile,
			this.menuLink,
			this.cmVideo,
			this.menuView});
			this.menuStrip.Location = new System.Drawing.Point(0, 0);
			this.menuStrip.Name = "menuStrip";
			this.menuStrip.Size = new System.Drawing.Size(430, 24);
			// 
			// menuFile
			// 
			this.menuFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.menuExit});
			this.menuFile.Name = "menuFile";
			this.menuFile.Text = "ファイル";
			// 
			// menuExit
			// 
			this.menuExit.Name = "menuExit";
			this.menuExit.Text = "終了";
			this.menuExit.Click += new System.EventHandler(this.menuExit_Click);
			// 
			// menuLink
			// 
			this.menuLink.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.menuHID,
			this.menuCOM,
			this.menuASCOM,
			this.menuLinkSep,
			this.menuScan,
			this.menuOpen,
			this.menuClose});
			this.menuLink.Name = "menuLink";
			this.menuLink.Text = "制御装置";
			// 
			// menuHID
			// 
			this.menuHID.Name = "menuHID";
			this.menuHID.Tag = GenericPort.Which.HID;
			this.menuHID.Text = "USB-HID";
			this.menuHID.Click += new System.EventHandler(this.menuIOtype_Click);
			// 
			// menuCOM
			// 
			this.menuCOM.Name = "menuCOM";
			this.menuCOM.Tag = GenericPort.Which.COM;
			this.menuCOM.Text = "シリアル";
			this.menuCOM.Click += new System.EventHandler(this.menuIOtype_Click);
			// 
			// menuASCOM
			// 
			this.menuASCOM.Name = "menuASCOM";
			this.menuASCOM.Tag = GenericPort.Which.ASCOM;
			this.menuASCOM.Text = "ASCOM";
			this.menuASCOM.Click += new System.EventHandler(this.menuIOtype_Click);
			// 
			// menuScan
			// 
			this.menuScan.Name = "menuScan";
			this.menuScan.Text = "検索";
			this.menuScan.Click += new System.EventHandler(this.menuScan_Click);
			// 
			// menuOpen
			// 
			this.menuOpen.Name = "menuOpen";
			this.menuOpen.Text = "接続";
			this.menuOpen.Click += new System.EventHandler(this.menuOpen_Click);
			// 
			// menuClose
			// 
			this.menuClose.Name = "menuClose";
			this.menuClose.Text = "切断";
			this.menuClose.Click += new System.EventHandler(this.menuClose_Click);
			// 
			// cmVideo
			// 
			this.cmVideo.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.menuVideoSep,
			this.menuCrossbar,
			this.menuDark,
			this.menuMonitor});
			this.cmVideo.Name = "cmVideo";
			this.cmVideo.Text = "ビデオ";
			// 
			// menuCrossbar
			// 
			this.menuCrossbar.Enabled = false;
			this.menuCrossbar.Name = "menuCrossbar";
			this.menuCrossbar.Text = "クロスバー";
			this.menuCrossbar.Click += new System.EventHandler(this.menuCrossbar_Click);
			// 
			// menuDark
			// 
			this.menuDark.Name = "menuDark";
			this.menuDark.Text = "ダーク画像取得";
			this.menuDark.Click += new System.EventHandler(this.menuDark_Click);
			// 
			// menuMonitor
			// 
			this.menuMonitor.Name = "menuMonitor";
			this.menuMonitor.Text = "画像モニタ";
			this.menuMonitor.Click += new System.EventHandler(this.menuMonitor_Click);
			// 
			// menuView
			// 
			this.menuView.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.menuCMDMON,
			this.menuCtrlLog});
			this.menuView.Name = "menuView";
			this.menuView.Text = "表示";
			// 
			// menuCMDMON
			// 
			this.menuCMDMON.Name = "menuCMDMON";
			this.menuCMDMON.Text = "コマンドモニタ";
			this.menuCMDMON.Click += new System.EventHandler(this.menuCMDMON_Click);
			// 
			// menuCtrlLog
			// 
			this.menuCtrlLog.Name = "menuCtrlLog";
			this.menuCtrlLog.Text = "制御ログ";
			this.menuCtrlLog.Click += new System.EventHandler(this.menuCtrlLog_Click);
			// 
			// CapturedPicBox
			// 
			this.CapturedPicBox.BackColor = System.Drawing.Color.Black;
			this.CapturedPicBox.Location = new System.Drawing.Point(10, 32);
			this.CapturedPicBox.Name = "CapturedPicBox";
			this.CapturedPicBox.Size = new System.Drawing.Size(200, 200);
			this.CapturedPicBox.TabStop = false;
			// 
			// position_group
			// 
			this.position_group.Controls.Add(this.labelPosition);
			this.position_group.Controls.Add(this.labelScope);
			this.position_group.Controls.Add(this.textBoxscopeRange);
			this.position_group.Location = new System.Drawing.Point(220, 28);
			this.position_group.Name = "position_group";
			this.position_group.Size = new System.Drawing.Size(200, 90);
			this.position_group.Text = "移動平均";
			// 
			// labelPosition
			// 
			this.labelPosition.Location = new System.Drawing.Point(8, 18);
			this.labelPosition.Name = "labelPosition";
			this.labelPosition.Size = new System.Drawing.Size(186, 40);
			// 
			// labelScope
			// 
			this.labelScope.Location = new System.Drawing.Point(8, 64);
			this.labelScope.Name = "labelScope";
			this.labelScope.Size = new System.Drawing.Size(90, 18);
			this.labelScope.Text = "スコープ";
			// 
			// textBoxscopeRange
			// 
			this.textBoxscopeRange.Location = new System.Drawing.Point(100, 61);
			this.textBoxscopeRange.Name = "textBoxscopeRange";
			this.textBoxscopeRange.ReadOnly = true;
			this.textBoxscopeRange.Size = new System.Drawing.Size(60, 20);
			// 
			// switch_group
			// 
			this.switch_group.Controls.Add(this.North);
			this.switch_group.Controls.Add(this.West);
			this.switch_group.Controls.Add(this.accel);
			this.switch_group.Controls.Add(this.East);
			this.switch_group.Controls.Add(this.South);
			this.switch_group.Location = new System.Drawing.Point(220, 122);
			this.switch_group.Name = "switch_group";
			this.switch_group.Size = new System.Drawing.Size(200, 110);
			this.switch_group.Text = "手動制御";
			// 
			// North
			// 
			this.North.Location = new System.Drawing.Point(70, 16);
			this.North.Name = "North";
			this.North.Size = new System.Drawing.Size(60, 28);
			this.North.Text = "北";
			this.North.MouseDown += new System.Windows.Forms.MouseEventHandler(this.moveC_MouseDown);
			this.North.MouseUp += new System.Windows.Forms.MouseEventHandler(this.moveC_MouseUp);
			// 
			// West
			// 
			this.West.Location = new System.Drawing.Point(6, 46);
			this.West.Name = "West";
			this.West.Size = new System.Drawing.Size(60, 28);
			this.West.Text = "西";
			this.West.MouseDown += new System.Windows.Forms.MouseEventHandler(this.moveC_MouseDown);
			this.West.MouseUp += new System.Windows.Forms.MouseEventHandler(this.moveC_MouseUp);
			// 
			// accel
			// 
			this.accel.Location = new System.Drawing.Point(70, 46);
			this.accel.Name = "accel";
			this.accel.Size = new System.Drawing.Size(60, 28);
			this.accel.Text = "加速";
			this.accel.Click += new System.EventHandler(this.accel_Click);
			// 
			// East
			// 
			this.East.Location = new System.Drawing.Point(134, 46);
			this.East.Name = "East";
			this.East.Size = new System.Drawing.Size(60, 28);
			this.East.Text = "東";
			this.East.MouseDown += new System.Windows.Forms.MouseEventHandler(this.moveC_MouseDown);
			this.East.MouseUp += new System.Windows.Forms.MouseEventHandler(this.moveC_MouseUp);
			// 
			// South
			// 
			this.South.Location = new System.Drawing.Point(70, 76);
			this.South.Name = "South";
			this.South.Size = new System.Drawing.Size(60, 28);
			this.South.Text = "南";
			this.South.MouseDown += new System.Windows.Forms.MouseEventHandler(this.moveC_MouseDown);
			this.South.MouseUp += new System.Windows.Forms.MouseEventHandler(this.moveC_MouseUp);
			// 
			// autoguide_group
			// 
			this.autoguide_group.Controls.Add(this.Leanning);
			this.autoguide_group.Controls.Add(this.Lock_ON);
			this.autoguide_group.Controls.Add(this.manual);
			this.autoguide_group.Controls.Add(this.Centering);
			this.autoguide_group.Location = new System.Drawing.Point(10, 238);
			this.autoguide_group.Name = "autoguide_group";
			this.autoguide_group.Size = new System.Drawing.Size(410, 56);
			this.autoguide_group.Text = "オートガイド";
			// 
			// Leanning
			// 
			this.Leanning.Location = new System.Drawing.Point(6, 18);
			this.Leanning.Name = "Leanning";
			this.Leanning.Size = new System.Drawing.Size(96, 30);
			this.Leanning.Text = "ｷｬﾘﾌﾞﾚｰｼｮﾝ";
			this.Leanning.Click += new System.EventHandler(this.Leanning_Click);
			// 
			// Lock_ON
			// 
			this.Lock_ON.Location = new System.Drawing.Point(106, 18);
			this.Lock_ON.Name = "Lock_ON";
			this.Lock_ON.Size = new System.Drawing.Size(96, 30);
			this.Lock_ON.Text = "ロックオン";
			this.Lock_ON.Click += new System.EventHandler(this.Lock_ON_Click);
			// 
			// manual
			// 
			this.manual.Location = new System.Drawing.Point(206, 18);
			this.manual.Name = "manual";
			this.manual.Size = new System.Drawing.Size(96, 30);
			this.manual.Text = "手動ガイド";
			this.manual.Click += new System.EventHandler(this.manual_Click);
			// 
			// Centering
			// 
			this.Centering.Location = new System.Drawing.Point(306, 18);
			this.Centering.Name = "Centering";
			this.Centering.Size = new System.Drawing.Size(96, 30);
			this.Centering.Text = "センタリング";
			this.Centering.Click += new System.EventHandler(this.Centering_Click);
			// 
			// release_group
			// 
			this.release_group.Controls.Add(this.labelCount);
			this.release_group.Controls.Add(this.RELcount);
			this.release_group.Controls.Add(this.labelExposure);
			this.release_group.Controls.Add(this.RELexposure);
			this.release_group.Controls.Add(this.labelInterval);
			this.release_group.Controls.Add(this.RELinterval);
			this.release_group.Controls.Add(this.RELaddin);
			this.release_group.Controls.Add(this.release);
			this.release_group.Controls.Add(this.pause);
			this.release_group.Controls.Add(this.labelRelease);
			this.release_group.Location = new System.Drawing.Point(10, 298);
			this.release_group.Name = "release_group";
			this.release_group.Size = new System.Drawing.Size(410, 96);
			this.release_group.Text = "レリーズ";
			// 
			// labelCount
			// 
			this.labelCount.Location = new System.Drawing.Point(6, 20);
			this.labelCount.Name = "labelCount";
			this.labelCount.Size = new System.Drawing.Size(60, 18);
			this.labelCount.Text = "枚数";
			// 
			// RELcount
			// 
			this.RELcount.Location = new System.Drawing.Point(66, 18);
			this.RELcount.Maximum = new decimal(new int[] { 999, 0, 0, 0 });
			this.RELcount.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
			this.RELcount.Name = "RELcount";
			this.RELcount.Size = new System.Drawing.Size(60, 20);
			this.RELcount.Value = new decimal(new int[] { 1, 0, 0, 0 });
			// 
			// labelExposure
			// 
			this.labelExposure.Location = new System.Drawing.Point(136, 20);
			this.labelExposure.Name = "labelExposure";
			this.labelExposure.Size = new System.Drawing.Size(70, 18);
			this.labelExposure.Text = "露出（秒）";
			// 
			// RELexposure
			// 
			this.RELexposure.Location = new System.Drawing.Point(206, 18);
			this.RELexposure.Maximum = new decimal(new int[] { 3600, 0, 0, 0 });
			this.RELexposure.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
			this.RELexposure.Name = "RELexposure";
			this.RELexposure.Size = new System.Drawing.Size(60, 20);
			this.RELexposure.Value = new decimal(new int[] { 1, 0, 0, 0 });
			// 
			// labelInterval
			// 
			this.labelInterval.Location = new System.Drawing.Point(276, 20);
			this.labelInterval.Name = "labelInterval";
			this.labelInterval.Size = new System.Drawing.Size(70, 18);
			this.labelInterval.Text = "間隔（秒）";
			// 
			// RELinterval
			// 
			this.RELinterval.Location = new System.Drawing.Point(346, 18);
			this.RELinterval.Maximum = new decimal(new int[] { 3600, 0, 0, 0 });
			this.RELinterval.Name = "RELinterval";
			this.RELinterval.Size = new System.Drawing.Size(56, 20);
			// 
			// RELaddin
			// 
			this.RELaddin.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.RELaddin.Location = new System.Drawing.Point(6, 48);
			this.RELaddin.Name = "RELaddin";
			this.RELaddin.Size = new System.Drawing.Size(160, 21);
			// 
			// release
			// 
			this.release.Location = new System.Drawing.Point(176, 44);
			this.release.Name = "release";
			this.release.Size = new System.Drawing.Size(110, 30);
			this.release.Text = "レリーズ";
			this.release.Click += new System.EventHandler(this.release_Click);
			// 
			// pause
			// 
			this.pause.Enabled = false;
			this.pause.Location = new System.Drawing.Point(292, 44);
			this.pause.Name = "pause";
			this.pause.Size = new System.Drawing.Size(110, 30);
			this.pause.Text = "一時停止";
			this.pause.Click += new System.EventHandler(this.pause_Click);
			// 
			// labelRelease
			// 
			this.labelRelease.Location = new System.Drawing.Point(6, 76);
			this.labelRelease.Name = "labelRelease";
			this.labelRelease.Size = new System.Drawing.Size(396, 16);
			// 
			// statusStrip
			// 
			this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.labelLink,
			this.labelRemote});
			this.statusStrip.Location = new System.Drawing.Point(0, 400);
			this.statusStrip.Name = "statusStrip";
			this.statusStrip.Size = new System.Drawing.Size(430, 22);
			// 
			// labelLink
			// 
			this.labelLink.Name = "labelLink";
			this.labelLink.Spring = true;
			this.labelLink.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// labelRemote
			// 
			this.labelRemote.Name = "labelRemote";
			this.labelRemote.Text = "リモート待機";
			// 
			// statusTimer
			// 
			this.statusTimer.Interval = 500;
			this.statusTimer.Tick += new System.EventHandler(this.statusTimer_Tick);
			// 
			// main
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.ClientSize = new System.Drawing.Size(430, 422);
			this.Controls.Add(this.CapturedPicBox);
			this.Controls.Add(this.position_group);
			this.Controls.Add(this.switch_group);
			this.Controls.Add(this.autoguide_group);
			this.Controls.Add(this.release_group);
			this.Controls.Add(this.statusStrip);
			this.Controls.Add(this.menuStrip);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MainMenuStrip = this.menuStrip;
			this.MaximizeBox = false;
			this.Name = "main";
			this.Load += new System.EventHandler(this.main_Load);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.main_FormClosing);
			this.menuStrip.ResumeLayout(false);
			this.menuStrip.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.CapturedPicBox)).EndInit();
			this.position_group.ResumeLayout(false);
			this.position_group.PerformLayout();
			this.switch_group.ResumeLayout(false);
			this.autoguide_group.ResumeLayout(false);
			this.release_group.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.RELcount)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.RELexposure)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.RELinterval)).EndInit();
			this.statusStrip.ResumeLayout(false);
			this.statusStrip.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private System.Windows.Forms.MenuStrip menuStrip;
		private System.Windows.Forms.ToolStripMenuItem menuFile;
		private System.Windows.Forms.ToolStripMenuItem menuExit;
		private System.Windows.Forms.ToolStripMenuItem menuLink;
		private System.Windows.Forms.ToolStripMenuItem menuHID;
		private System.Windows.Forms.ToolStripMenuItem menuCOM;
		private System.Windows.Forms.ToolStripMenuItem menuASCOM;
		private System.Windows.Forms.ToolStripSeparator menuLinkSep;
		private System.Windows.Forms.ToolStripMenuItem menuScan;
		private System.Windows.Forms.ToolStripMenuItem menuOpen;
		private System.Windows.Forms.ToolStripMenuItem menuClose;
		public System.Windows.Forms.ToolStripMenuItem cmVideo;
		private System.Windows.Forms.ToolStripSeparator menuVideoSep;
		private System.Windows.Forms.ToolStripMenuItem menuCrossbar;
		private System.Windows.Forms.ToolStripMenuItem menuDark;
		private System.Windows.Forms.ToolStripMenuItem menuMonitor;
		private System.Windows.Forms.ToolStripMenuItem menuView;
		private System.Windows.Forms.ToolStripMenuItem menuCMDMON;
		private System.Windows.Forms.ToolStripMenuItem menuCtrlLog;
		public System.Windows.Forms.PictureBox CapturedPicBox;
		public NorvaDor.TitledGroupBox position_group;
		private System.Windows.Forms.Label labelPosition;
		private System.Windows.Forms.Label labelScope;
		private System.Windows.Forms.TextBox textBoxscopeRange;
		public System.Windows.Forms.GroupBox switch_group;
		public System.Windows.Forms.Button North;
		public System.Windows.Forms.Button West;
		public System.Windows.Forms.Button accel;
		public System.Windows.Forms.Button East;
		public System.Windows.Forms.Button South;
		public System.Windows.Forms.GroupBox autoguide_group;
		private System.Windows.Forms.Button Leanning;
		private System.Windows.Forms.Button Lock_ON;
		public System.Windows.Forms.Button manual;
		public System.Windows.Forms.Button Centering;
		public System.Windows.Forms.GroupBox release_group;
		private System.Windows.Forms.Label labelCount;
		private System.Windows.Forms.NumericUpDown RELcount;
		private System.Windows.Forms.Label labelExposure;
		private System.Windows.Forms.NumericUpDown RELexposure;
		private System.Windows.Forms.Label labelInterval;
		private System.Windows.Forms.NumericUpDown RELinterval;
		private System.Windows.Forms.ComboBox RELaddin;
		private System.Windows.Forms.Button release;
		private System.Windows.Forms.Button pause;
		private System.Windows.Forms.Label labelRelease;
		private System.Windows.Forms.StatusStrip statusStrip;
		private System.Windows.Forms.ToolStripStatusLabel labelLink;
		private System.Windows.Forms.ToolStripStatusLabel labelRemote;
		private System.Windows.Forms.Timer statusTimer;
	}
}
