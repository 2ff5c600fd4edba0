/*
 * Shows live video from a capture device, keeps a square "scope" inside the frame, and measures
 * the centroid of a bright or dark spot in each captured frame. DirectShowCapture raises
 * get_new_bitmap, and New_Bitmap stores a copy in CAPbm under lockkey. It also raises
 * CaptureCompleted, and cursorDraw then thresholds and weights the frame, records the result in P
 * and in the main form's learning buffer, draws crosshairs and passes a copy to CapturedPicBox.
 * render_timer calls render_scope every 250 ms to rebuild the videoPanel region, so the backdrop
 * bitmap BAKbm shows through a 1-pixel scope border and the Metcalfe line. The scope centre and
 * size live in DScap.X, Y, W and H, are driven by scopeRange, and are restored from and saved to
 * CurS by init_scope and save_scope.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using Mintron53S85;

namespace NorvaDor
{
	/// <summary>
	/// Video 
	/// </summary>
	public class Video : Form
	{

		/// <summary>
		/// Capture object; null until Video_start succeeds, and nearly every method checks for
		/// that. Its X, Y, W and H are the scope centre and size in video pixels.
		/// </summary>
		public DirectShowCapture DScap;
		/// <summary>
		/// Latest frame copy, read and replaced only under lockkey.
		/// </summary>
		private Bitmap CAPbm;
		/// <summary>
		/// Static, so the lock is shared by every Video instance.
		/// </summary>
		private static object lockkey = new object();
		/// <summary>
		/// Snapshot that get_Brightest searches and masks across passes; it is replaced after 10
		/// passes and dropped by CAPbmclonetimer.
		/// </summary>
		private Bitmap CAPbmclone;
		/// <summary>
		/// Backdrop drawn by DrawRectangle and DrawLine and shown in Backpanel behind the
		/// transparent video panel.
		/// </summary>
		private Bitmap BAKbm;

		/// <summary>
		/// Position history, created in Video_start with room for one averaging span of samples.
		/// </summary>
		public Position P;
		public metcalfe mtcf;
		/// <summary>
		/// Scope side as a fraction of the video width, kept in 0.05..1 by range_change.
		/// </summary>
		public double scopeRange;
		/// <summary>
		/// Video pixels per CapturedPicBox pixel along the width, recomputed by set_scope.
		/// </summary>
		public double scale;

		private main pForm;
		/// <summary>
		/// Colour the backdrop was last cleared to: black when darkpoint is set, otherwise white.
		/// </summary>
		private Color basecolor;
		private Graphics BAKgr;
		/// <summary>
		/// Backdrop sizes last seen by DrawRectangle (sizeB) and DrawLine (sizeA); a mismatch means
		/// Video_Resize replaced BAKbm.
		/// </summary>
		private Size sizeB, sizeA;
		private Settings CurS;

		/// <summary>
		/// Last mouse position on the form, used to place the context menu.
		/// </summary>
		private int pX, pY;

		/// <summary>
		/// Regions last painted by DrawRectangle and DrawLine, kept so the next call can paint over
		/// them with the base colour.
		/// </summary>
		private Region r1 = new Region(new Rectangle(0, 0, 0, 0));
		private Region r2 = new Region(new Rectangle(0, 0, 0, 0));
		private Color colorB = Color.Empty;
		/// <summary>
		/// Set by a render tick that found nothing changed, which forces a redraw on the next tick,
		/// so the overlay is refreshed at least every second tick.
		/// </summary>
		private bool DScap_stoped = false;

		/// <summary>
		/// These snapshot fields hold the state last drawn by render_scope, which compares them to
		/// the current state to decide whether to redraw.
		/// </summary>
		private Point render_P = new Point(0, 0);
		private Size render_S = new Size(0, 0);
		private bool darkpoint_O = false;
		private int mtcf_O = 0;
		private Point mtcf_p1 = new Point(0, 0);

		public string old_device = null;

		/// <summary>
		/// Centre of the bell-curve weighting in cursorDraw, in frame pixel coordinates.
		/// </summary>
		private Point old_track = new Point();

		internal MTVS85 mtv;

		internal int Multiplier;

		private brightness bright;


		/// <summary>
		/// Needs the main form's current settings. DScap is still null here, so init_scope does
		/// nothing until Video_start calls it again.
		/// </summary>
		public Video(main form)
		{
			InitializeComponent();

			pForm = form;
			CurS = pForm.S.current;

			change_the_world();
			
			this.ClientSize = new System.Drawing.Size(320, 320);

			init_scope();
			
			// Must run before the scope size menu is used: scopesize_IndexChanged casts items to
			// double, and this replaces the designer's string items with doubles.
			fillup_scopesize();
			
			mtcf = new metcalfe();
			mtcf.met = CurS.MTCF;
			if (CurS.MTCF.Mode == 3) CurS.MTCF.Mode = 2;

			// Created after InitializeComponent because it takes Backpanel's size; BackPanelClear
			// then attaches it to the panel.
			BAKbm = new Bitmap(Backpanel.Width, Backpanel.Height, PixelFormat.Format24bppRgb);
			sizeA = sizeB = BAKbm.Size;

			basecolor = (CurS.darkpoint) ? Color.Black : Color.White;
			BackPanelClear(basecolor);

			pForm.SetText("textBoxscopeRange", CurS.ScopeSize.ToString("0.00"));
		}

		private void change_the_world()
		{
			this.Text = pForm.LC.get_massage(this.Text);

			pForm.convert2(contextMenu.Items, true);
		}


		/// <summary>
		/// The getter returns a new copy taken under the lock, so the caller owns it and must
		/// dispose it; a frame must already have arrived.
		/// </summary>
		public Bitmap bitmap
		{
			get
			{
				Bitmap value;
				lock (lockkey)
				{
					value = new Bitmap(CAPbm);
				}
				return value;
			}

			// Copies the incoming bitmap, so the caller keeps ownership of its own; the previous
			// frame is disposed inside the lock.
			set
			{
				lock (lockkey)
				{
					if (CAPbm != null) CAPbm.Dispose();
					CAPbm = new Bitmap(value);
				}
			}
		}

		/// <summary>
		/// Reads (-1, -1) while no capture exists; setting it without a capture is ignored.
		/// </summary>
		public Point ScopeCenter
		{
			get
			{
				if (DScap != null)
					return new Point(DScap.X, DScap.Y);
				else
					return new Point(-1, -1);
			}

			set
			{
				if (DScap != null)
				{
					DScap.X = value.X;
					DScap.Y = value.Y;
				}
			}
		}

		/// <summary>
		/// Reads (0, 0) without a capture; setting it without a capture is ignored.
		/// </summary>
		public Size ScopeSize
		{
			get
			{
				if (DScap != null)
					return new Size(DScap.W, DScap.H);
				else
					return new Size(0, 0);
			}

			set
			{
				if (DScap != null)
				{
					DScap.W = value.Width;
					DScap.H = value.Height;
				}
			}
		}

		public Point Old_track
		{
			get
			{
				return old_track;
			}
			set
			{
				old_track = value;
			}
		}

		/// <summary>
		/// Recreates BAKgr on the current BAKbm each time, because Video_Resize can replace BAKbm
		/// and the old Graphics would still draw on the replaced bitmap.
		/// </summary>
		public void BackPanelClear(Color c)
		{
			// A backdrop that a resize replaced is let go once the panel shows the new one.
			Image old = Backpanel.Image;
			Backpanel.Image = BAKbm;
			if (BAKgr != null) BAKgr.Dispose();
			if (old != null && old != BAKbm) old.Dispose();
			BAKgr = Graphics.FromImage(BAKbm);

			BAKgr.Clear(c);

			Backpanel.Invalidate();
		}

		/// <summary>
		/// Receives the panel area minus the scope's 1-pixel border. A change of base colour or
		/// backdrop size clears the whole backdrop; otherwise old and new areas are repainted in
		/// the base colour only while a Metcalfe mode is active.
		/// </summary>
		public void DrawRectangle(Region region)
		{
			Color color;

			color = (CurS.darkpoint) ? Color.Black : Color.White;

			// For example, turning darkpoint on switches the colour from white to black and clears
			// everything once.
			if (!basecolor.Equals(color) || sizeB != BAKbm.Size)
			{
				basecolor = color;
				BackPanelClear(basecolor);

				sizeB = BAKbm.Size;
			}
			else
			{
				// DrawLine paints on the backdrop only in a Metcalfe mode, so only then are stale
				// line pixels painted over.
				if (mtcf.metcalfemode != 0)
				{
					using (SolidBrush brush = new SolidBrush(basecolor))
					{
						BAKgr.FillRegion(brush, r1);
						BAKgr.FillRegion(brush, region);
					}
				}
			}

			// The region is cloned because render_scope hands the original to videoPanel, which
			// disposes it on the next replacement.
			r1.Dispose();
			r1 = region.Clone();
		}

		/// <summary>
		/// Paints over the previous line with the base colour, then paints the new line. After a
		/// backdrop resize the old region is skipped and only the recorded size is updated.
		/// </summary>
		public void DrawLine(Color color, Region region)
		{
			if (sizeA == BAKbm.Size)
				using (SolidBrush brush = new SolidBrush(basecolor)) BAKgr.FillRegion(brush, r2);
			else
				sizeA = BAKbm.Size;

			using (SolidBrush brush = new SolidBrush(color)) BAKgr.FillRegion(brush, region);

			Backpanel.Invalidate();

			// Cloned because render_scope disposes region2 right after this call.
			r2.Dispose();
			r2 = region.Clone();
		}

		/// <summary>
		/// Starts a capture only when none is running and a device menu item is given; returns true
		/// on success.
		/// </summary>
		public bool Video_start(ToolStripMenuItem M)
		{
			bool success = false;

			if (DScap == null && M != null)
			{
				// The video panel is rebuilt with the designer's settings so the new capture gets
				// a fresh host control.
				videoPanel.Dispose();
				videoPanel = new Panel();

				videoPanel.BackColor = System.Drawing.Color.Transparent;
				videoPanel.Dock = System.Windows.Forms.DockStyle.Fill;
				videoPanel.Enabled = false;
				videoPanel.Location = new System.Drawing.Point(0, 0);
				videoPanel.Margin = new System.Windows.Forms.Padding(0);
				videoPanel.Name = "videoPanel";
				this.Controls.Add(videoPanel);
				videoPanel.BringToFront();

				// The device is chosen by the position of M in the main form's cmVideo menu.
				DScap = new DirectShowCapture(pForm, videoPanel, pForm.index(M, pForm.cmVideo),
					pForm.CapturedPicBox,
					CurS.vMediaSubType, CurS.vFrameRate, CurS.vWidth, CurS.vHeight);

				DScap.CaptureCompleted += new DirectShowCapture.CaptureCompletedEventHandler(cursorDraw);
				DScap.get_new_bitmap += new DirectShowCapture.CaptureCompletedEventpreHandler(New_Bitmap);

				// On failure the capture is disposed and set back to null, so a later call can try
				// again.
				if (!DScap.isActive)
				{
					MSGBOX.Show(pForm.LC.get_massage("フィルタ・グラフの設定に失敗しました。"), this.Text, MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, pForm.my_voice), this);

					DScap.Dispose();
					DScap = null;
					return success;
				}

				old_device = M.Text;
				CurS.VIDEOname = M.Text;

				// Now that videoWidth is known, the stored scope centre and size can be applied.
				init_scope();

				BackPanelClear((CurS.darkpoint) ? Color.Black : Color.White);

				int sec = CurS.AverageSpan;
				// One entry per capture interval over the span; for example 10 and 500 give 20
				// entries, with integer division.
				P = new Position(sec * 1000 / CurS.CuptureInterval);
				pForm.position_group.GroupTitle = sec + " " + pForm.LC.get_massage("秒移動平均");
				pForm.cuptureloop_start();

				// Writes the applied scope and the stream's actual format back to the settings.
				save_scope();

				this.Text = CurS.vWidth.ToString() + "X" + CurS.vHeight.ToString() +
					" " + CurS.vFrameRate + "f/s" +
					" (" + CurS.vMediaSubType + ") " + CurS.VIDEOname;

				pForm.video_hasCrossbar(DScap.hasCrossbarDialog());

				pForm.get_holes();

				// Forces the window to the video's aspect ratio.
				Video_Resize(this, new EventArgs());

				success = true;
			}
			else
			{
				// If a capture is already running, the call returns false without a message.
				if (M == null)
				{
					MSGBOX.Show(pForm.LC.get_massage("有効なビデオ・デバイスが選択されていません。"), this.Text, MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, pForm.my_voice), this);
				}
			}

			return success;
		}

		/// <summary>
		/// Returns null, after showing a message, when no video input device is listed.
		/// </summary>
		public System.Collections.ArrayList get_videos()
		{
			System.Collections.ArrayList devices = null;

			DShow.Device.DsDev.GetDevicesOfCat(DShow.FilterCategory.VideoInputDevice, out devices);

			if (devices == null)
			{
				MSGBOX.Show(pForm.LC.get_massage("有効なVIDEOソースがありません。"), this.Text, MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, pForm.my_voice), this);
			}

			return devices;
		}

		public void change_scopesize(double value)
		{
			range_change(value);
		}

		/// <summary>
		/// Unlike range_change, this applies the value without clamping or checking that the scope
		/// fits.
		/// </summary>
		public void set_scopesize(double value)
		{
			scopeRange = value;
			set_scope();
		}

		/// <summary>
		/// カメラの矩形関係を設定する。
		/// </summary>
		private void set_scope()
		{
			// The side is a fraction of the video width in both directions; 640 × 0.1 gives a 64 ×
			// 64 square. The scale for that case with a 320-wide picture box is 0.2.
			if (DScap != null)
			{
				int d = (int)(DScap.videoWidth * scopeRange);
				this.ScopeSize = new Size(d, d);

				scale = (double)DScap.W / pForm.CapturedPicBox.Width;
			}
		}

		private void CaptureForm_MouseDown(object sender, MouseEventArgs e)
		{
			if (e.Button == System.Windows.Forms.MouseButtons.Right)
			{
				// These two items are shown only when ControlLog is set.
				brightness.Visible = pForm.S.ControlLog;
				Metcalfe_rev.Visible = pForm.S.ControlLog;

				contextMenu.Show(this, new Point(pX, pY));
			}
		}

		private void CaptureForm_MouseWheel(object sender, MouseEventArgs e)
		{
			// Wheel zoom works only while the main form reports the "Leanning" and "manual"
			// controls with a DimGray back colour.
			if (DScap != null &&
				pForm.GetBackColor("Leanning") == Color.DimGray && pForm.GetBackColor("manual") == Color.DimGray)
			{
				// A standard wheel notch of 120 changes the scope fraction by 0.0125; range_change
				// then clamps it to 0.05..1 and keeps it only when the scope still fits the frame.
				range_change(scopeRange + e.Delta / 9600.0);
			}
		}

		/// <summary>
		/// Dragging with the left button moves the scope centre. It is blocked while tracking,
		/// lock-on or the "manual" control is active.
		/// </summary>
		private void CaptureForm_MouseMove(object sender, MouseEventArgs e)
		{
			pX = e.X;
			pY = e.Y;

			if (DScap != null && !pForm.tracking && !pForm.lockon && !pForm.lockon_wait && !pForm.lockon_pause &&
				pForm.GetBackColor("manual") == Color.DimGray)
			{
				if (e.Button == System.Windows.Forms.MouseButtons.Left)
				{
					// Converts panel pixels to video pixels; for example a 320-wide panel and
					// 640-wide video map pX 100 to X 200.
					int X = pX * DScap.videoWidth / videoPanel.Width;
					int Y = pY * DScap.videoHeight / videoPanel.Height;

					move_scope(X, Y);
				}
			}
		}

		/// <summary>
		/// Moves the scope onto the newest measured position, under the same conditions as
		/// dragging.
		/// </summary>
		public void CaptureForm_DoubleClick(object sender, EventArgs e)
		{
			if (DScap != null && !pForm.tracking && !pForm.lockon && !pForm.lockon_wait && !pForm.lockon_pause &&
				pForm.GetBackColor("manual") == Color.DimGray)
			{
				// Positions from cursorDraw are in frame coordinates relative to the scope's
				// left-top corner.
				position P1 = P.getnew();

				double scale = (double)DScap.W / pForm.CapturedPicBox.Width;

				// For example, DScap.X 300, W 64, scale 0.2 and p.x 160 give 300 + 32 − 32 = 300,
				// so a centred spot leaves the scope where it is.
				int X = (int)(DScap.X + scale * P1.p.x - DScap.W / 2);
				int Y = (int)(DScap.Y + scale * P1.p.y - DScap.H / 2);

				move_scope(X, Y);
			}
		}

		/// <summary>
		/// Clamps to 0.05..1, then accepts the size only if the square still fits around the
		/// current centre; otherwise the call changes nothing.
		/// </summary>
		public void range_change(double rr)
		{
			if (DScap != null)
			{
				if (rr < 0.05) rr = 0.05;
				if (rr > 1) rr = 1;

				//current = center >>>> lefttop
				int X1 = (int)(DScap.videoWidth * rr / 2.0);

				//check
				if (0 <= DScap.X - X1 && DScap.X + X1 < DScap.videoWidth &&
					0 <= DScap.Y - X1 && DScap.Y + X1 < DScap.videoHeight)
				{ 
					// For example, with video 640 wide and rr 0.2, the half-side is 64; a centre
					// at X 50 fails because 50 − 64 < 0.
					scopeRange = rr;
					pForm.SetText("textBoxscopeRange", scopeRange.ToString("0.00"));

					set_scope();
				}
			}
		}

		public void move_scope(int X, int Y)
		{
			// Clamps the centre so the half-width square stays in the frame; for example W 64 and
			// X 10 give X 32. Without a capture there is no scope to move.
			if (DScap == null) return;
			// The upper bound uses ">=", so with videoWidth 640 and W 64 any X from 608 up becomes
			// 608.
			if (X - DScap.W / 2 < 0)
				X = DScap.W / 2;					//current = center >>>> lefttop
			else if (X + DScap.W / 2 >= DScap.videoWidth)
				X = DScap.videoWidth - DScap.W / 2;	//current = center >>>> lefttop

			if (Y - DScap.H / 2 < 0)
				Y = DScap.H / 2;					//current = center >>>> lefttop
			else if (Y + DScap.H / 2 >= DScap.videoHeight)
				Y = DScap.videoHeight - DScap.H / 2;//current = center >>>> lefttop

			this.ScopeCenter = new Point(X, Y);
		}

		/// <summary>
		/// Persists the scope fraction (at least 0.05) and centre, then reads back the actual
		/// stream format. A failure there leaves the earlier format values in the settings.
		/// </summary>
		public void save_scope()
		{
			if (DScap != null && DScap.videoWidth > 0)
			{
				CurS.ScopeSize = scopeRange;
				if (CurS.ScopeSize < 0.05) CurS.ScopeSize = 0.05;

				Point P = this.ScopeCenter;
				CurS.ScopeX = P.X;
				CurS.ScopeY = P.Y;

				try
				{
					DScap.getStreamConfig(ref CurS.vMediaSubType, ref CurS.vFrameRate, ref CurS.vWidth, ref CurS.vHeight);
				}
				catch {}
			}
		}

		/// <summary>
		/// Applies the saved centre as it stands, without move_scope's clamping, then the saved
		/// size.
		/// </summary>
		public void init_scope()
		{
			if (DScap != null && DScap.videoWidth > 0)
			{
				this.ScopeCenter = new Point(CurS.ScopeX, CurS.ScopeY);

				if (CurS.ScopeSize < 0.05) CurS.ScopeSize = 0.05;
				scopeRange = CurS.ScopeSize;
				set_scope();
			}
		}

		/// <summary>
		/// Runs on every render_timer tick and redraws only when the scope, Metcalfe mode, P1 or
		/// darkpoint changed, or when the previous tick skipped.
		/// </summary>
		private void render_scope(object sender, EventArgs e)
		{
			//Cap = last time value memory
			if (DScap != null && (DScap_stoped ||
				render_P != this.ScopeCenter || render_S != this.ScopeSize ||
				mtcf_O != mtcf.metcalfemode || mtcf_p1 != new Point(mtcf.P1.X, mtcf.P1.Y) || darkpoint_O != CurS.darkpoint))
			{
				// Scales video coordinates to panel pixels; a 320-wide panel over 640-wide video
				// gives sx 0.5, so X 300 and W 64 become Tx 134 and Tw 32.
				double sx = (double)(videoPanel.Width) / DScap.videoWidth;
				double sy = (double)(videoPanel.Height) / DScap.videoHeight;
				int Tx = (int)(sx * (DScap.X - DScap.W / 2)); //current = center >>>> lefttop
				int Ty = (int)(sy * (DScap.Y - DScap.H / 2)); //current = center >>>> lefttop
				int Tw = (int)(sx * DScap.W);
				int Th = (int)(sy * DScap.H);

				int Cw = this.videoPanel.Width;
				int Ch = this.videoPanel.Height;

				// The video panel stays visible everywhere except the 1-pixel scope border, and
				// later the line pixels, where the backdrop shows through.
				Region region1 = new Region(new Rectangle(0, 0, Cw, Ch));
				Rectangle layer1 = new Rectangle(Tx, Ty, Tw, Th);
				Rectangle layer2 = new Rectangle(Tx + 1, Ty + 1, Tw - 2, Th - 2);

				region1.Exclude(layer1);
				region1.Union(layer2);
				DrawRectangle(region1);

				Region region2 = new Region(new Rectangle(0, 0, 0, 0));
				// Collects the Metcalfe line pixels and paints them on the backdrop, so they are
				// cut out of the video panel too.
				rendermetkalf(Tx, Ty, region2);
				region1.Exclude(region2);

				// The panel keeps painting with its region, so only the one it replaces is disposed.
				Region old = this.videoPanel.Region;
				this.videoPanel.Region = region1;
				if (old != null) old.Dispose();

				region2.Dispose();

				// Records what was drawn so the next tick can detect changes.
				render_P = this.ScopeCenter;
				render_S = this.ScopeSize;
				mtcf_O = mtcf.metcalfemode;
				darkpoint_O = CurS.darkpoint;
				mtcf_p1 = new Point(mtcf.P1.X, mtcf.P1.Y);
				DScap_stoped = false;
			}
			else
			{
				// Also reached while no capture exists.
				DScap_stoped = true;
			}
		}

		/// <summary>
		/// Builds a 1-pixel-wide line as unit rectangles in panel coordinates, steps along its
		/// longer axis, and stops at the first pixel outside the panel.
		/// </summary>
		private void rendermetkalf(int x, int y, Region region)
		{
			if (mtcf.metcalfemode == 0) return;

			double Kx = (double)(videoPanel.Width) / DScap.videoWidth;
			double Ky = (double)(videoPanel.Height) / DScap.videoHeight;

			int X1 = (int)(Kx * DScap.W / 2.0);
			int Y1 = (int)(Ky * DScap.H / 2.0);

			int X2 = (int)(Kx * mtcf.P1.X);
			int X3 = (int)(Kx * mtcf.P2.X);

			int Y2 = (int)(Ky * mtcf.P1.Y);
			int Y3 = (int)(Ky * mtcf.P2.Y);

			int Cw = this.videoPanel.Width;
			int Ch = this.videoPanel.Height;

			int X4 = 0, Y4 = 0, X5 = 0, Y5 = 0;

			// The line starts at the scope centre in panel coordinates, except in mode 3.
			int sw = mtcf.metcalfemode;

			X5 = x + X1;
			Y5 = y + Y1;

			Color color = Color.Empty;

			switch (sw)
			{
				// Mode 1 points from the scope centre towards P1.
				case 1:
					X4 = X2 - X5;
					Y4 = Y2 - Y5;

					color = Color.Gold;
					break;

				// Mode 2 draws the P1-to-P2 vector starting at the scope centre.
				case 2:
					X4 = X3 - X2;
					Y4 = Y3 - Y2;

					color = Color.DarkGreen;

					break;

				// Mode 3 draws the same vector starting from mtcf.startpoint.
				case 3:
					X4 = X3 - X2;
					Y4 = Y3 - Y2;

					X5 = (int)(Kx * mtcf.startpoint.X);
					Y5 = (int)(Ky * mtcf.startpoint.Y);

					color = Color.DarkCyan;
					break;

				default:
					return;
			}

			// A zero-length vector draws nothing and leaves the previous line on the backdrop.
			if (X4 != 0 || Y4 != 0)
			{
				int absA = Math.Abs(X4);
				int absB = Math.Abs(Y4);

				if (absA > absB)
				{
					if (absA != 0)	//X-neer
					{
						double slope = (double)Y4 / X4;
						int sign = X4 < 0 ? -1 : 1;
						// For example, X4 10 and Y4 4 give slope 0.4 and 11 pixels whose y offsets
						// truncate to 0, 0, 0, 1, 1, 2, …
						for (int i = 0; i <= absA; i++)
						{
							int x1 = X5 + sign * i;
							int y1 = (int)(Y5 + slope * (x1 - X5));

							if (x1 < 0 || Cw <= x1 || y1 < 0 || Ch <= y1) break;

							region.Union(new Rectangle(x1, y1, 1, 1));
						}
					}
				}
				else
				{
					if (absB != 0)	//Y-near
					{
						double slope = (double)X4 / Y4;
						int sign = Y4 < 0 ? -1 : 1;
						for (int i = 0; i <= absB; i++)
						{
							int y1 = Y5 + sign * i;
							int x1 = (int)(X5 + slope * (y1 - Y5));

							if (x1 < 0 || Cw <= x1 || y1 < 0 || Ch <= y1) break;

							region.Union(new Rectangle(x1, y1, 1, 1));
						}
					}
				}

				DrawLine(color, region);
			}
		}

		/// <summary>
		/// Sizes the client area from the latest frame, then lets Video_Resize correct the aspect
		/// ratio.
		/// </summary>
		private void originalsize_Click(object sender, EventArgs e)
		{
			if (this.CAPbm != null)
			{
				this.ClientSize = new System.Drawing.Size(this.CAPbm.Width + 5, this.CAPbm.Height);
				this.Video_Resize(sender, e);
			}
		}

		/// <summary>
		/// Keeps the client area at the video's aspect ratio. For 640 × 480 video (rr 0.75) a 400 ×
		/// 500 client becomes 500 × 375, because a portrait window first takes its height as width.
		/// </summary>
		private void Video_Resize(object sender, EventArgs e)
		{
			if (DScap == null) return;

			Size size = this.ClientSize;

			double rr = (double)DScap.videoHeight / DScap.videoWidth;
			double r1 = (double)size.Height / size.Width;

			if (rr > 1.0)
			{
				if (r1 < 1) size.Width = size.Height;
				size.Height = (int)(size.Width * rr);
			}
			else
			{
				if (r1 > 1) size.Width = size.Height;
				size.Height = (int)(size.Width * rr);
			}

			if (this.ClientSize != size)
			{
				// The handler is detached while ClientSize is set, so the change does not re-enter
				// this method.
				this.Resize -= new EventHandler(Video_Resize);
				ClientSize = size;
				this.Resize += new EventHandler(Video_Resize);

				DScap.ResizeVideoWindow();

				// A new backdrop matches the panel; DrawRectangle and DrawLine detect the size
				// change and BackPanelClear attaches it.
				BAKbm = new Bitmap(Backpanel.Width, Backpanel.Height, PixelFormat.Format24bppRgb);
			}
		}

		/// <summary>
		/// Toggles between mode 0 and mode 1, with a notice when a dither diameter is set.
		/// </summary>
		private void Mode_set(object sender, EventArgs e)
		{
			if (mtcf.metcalfemode == 0)
			{
				if (pForm.S.current.ditherdiameter > 0)
				{
					MSGBOX.Show(pForm.LC.get_massage("メトカーフ追尾中はディザは無効になります。"), this.Text, MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_Information, pForm.my_voice), this);
				}
				mtcf.metcalfemode = 1;
			}
			else
			{
				mtcf.metcalfemode = 0;
			}
		}

		/// <summary>
		/// The mode comes from casting metcalfemode, so the numeric modes line up with
		/// metcalfe_data.mode.
		/// </summary>
		private void menu_set(metcalfe_data.mode mode)
		{
			if (mode == metcalfe_data.mode.ready)
				Metcalfe_cmplt.Text = pForm.LC.get_massage("再度設定へ");
			else
				Metcalfe_cmplt.Text = pForm.LC.get_massage("設定を完了");

			// A value outside these cases leaves item visibility unchanged.
			switch (mode)
			{
				case metcalfe_data.mode.setup:
				case metcalfe_data.mode.ready:
				case metcalfe_data.mode.guide:
					Metcalfe_ONOFF.Text = pForm.LC.get_massage("メトカーフ無効");
					Metcalfe_p1.Visible = true;
					Metcalfe_p2.Visible = true;
					Metcalfe_set.Visible = true;
					Metcalfe_ref.Visible = false;
					Metcalfe_cmplt.Visible = true;
					break;
				case metcalfe_data.mode.none:
					Metcalfe_ONOFF.Text = pForm.LC.get_massage("メトカーフ有効");
					Metcalfe_p1.Visible = false;
					Metcalfe_p2.Visible = false;
					Metcalfe_set.Visible = false;
					Metcalfe_ref.Visible = true;
					Metcalfe_cmplt.Visible = false;
					break;
			}
		}

		/// <summary>
		/// Records the current scope centre as P1, only in mode 1 with a running capture.
		/// </summary>
		public void P1_set(object sender, EventArgs e)
		{
			if (mtcf.metcalfemode == 1 && DScap != null)
				mtcf.P1 = new Point(this.DScap.X, this.DScap.Y);
		}

		public void P2_set(object sender, EventArgs e)
		{
			if (mtcf.metcalfemode == 1 && DScap != null)
				mtcf.P2 = new Point(this.DScap.X, this.DScap.Y);
		}

		/// <summary>
		/// Opens the Metcalfe dialog modally; the flag selects setting mode here and viewing mode
		/// in Show_setting.
		/// </summary>
		private void Interval_set(object sender, EventArgs e)
		{
			Form f = new MetcalfMethod(pForm, true);
			f.ShowDialog();
		}

		private void Show_setting(object sender, EventArgs e)
		{
			Form f = new MetcalfMethod(pForm, false);
			f.ShowDialog();
		}

		/// <summary>
		/// Mode 2 returns to mode 1; otherwise mode 2 is entered only when an interval is set. The
		/// scope then jumps to P1 after calculate.
		/// </summary>
		private void Mode2_set(object sender, EventArgs e)
		{
			if (mtcf.metcalfemode == 2)
			{
				mtcf.metcalfemode = 1;
			}
			else
			{
				if (mtcf.Interval > 0)
				{
					mtcf.calculate();
					mtcf.metcalfemode = 2;
					this.move_scope(mtcf.P1.X, mtcf.P1.Y);
				}
				else
				{
					MSGBOX.Show(pForm.LC.get_massage("設定が完了していません。移動時間が必要です。"), this.Text, MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_Information, pForm.my_voice), this);
				}

			}
		}

		private void scopesize_IndexChanged(object sender, EventArgs e)
		{
			// Items are doubles once fillup_scopesize has run.
			range_change((double)scopesize.SelectedItem);
		}

		/// <summary>
		/// Selects the item within 0.001 of the current scope fraction, with the handler detached
		/// so this selection does not call range_change.
		/// </summary>
		private void scope_size_DropDownOpening()
		{
			scopesize.SelectedIndexChanged -= new EventHandler(scopesize_IndexChanged);
			for (int i = 0; i < scopesize.Items.Count; i++)
			{
				if (Math.Abs((double)scopesize.Items[i] - scopeRange) < 0.001)
				{
					scopesize.SelectedIndex = i;
					break;
				}
			}
			scopesize.SelectedIndexChanged += new EventHandler(scopesize_IndexChanged);
		}

		/// <summary>
		/// Fills 96 items, 0.05 to 1.00 in steps of 0.01.
		/// </summary>
		private void fillup_scopesize()
		{
			scopesize.Items.Clear();
			for (int i = 5; i <= 100; i++)
				scopesize.Items.Add(i / 100.0);
		}

		private void contextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
		{
			menu_set((metcalfe_data.mode)mtcf.metcalfemode);
			// The MTV item is shown only for IO type 0 with the port open.
			MTVtool.Visible = pForm.S.current.IOtype == 0 && pForm.port.isOpen;

			scope_size_DropDownOpening();
		}

		/// <summary>
		/// Sums B+G+R per pixel (0..765) and takes a threshold between the frame's min and max. It
		/// averages the coordinates of pixels past the threshold, each weighted by intensity, or by
		/// darkness in dark mode, to get the spot's centre.
		/// </summary>
		unsafe private void cursorDraw(Bitmap bitmap)
		{
			if (bitmap == null) return;

			// Byte offsets use DScap.length per pixel together with the locked data's stride.
			int length = DScap.length;
			int width = bitmap.Width;
			int height = bitmap.Height;

			BitmapData BD = bitmap.LockBits(
				new Rectangle(0, 0, bitmap.Width, bitmap.Height),
				ImageLockMode.ReadWrite,
				PixelFormat.Format24bppRgb);

			int x, y, idx;

			double threshold = 0.0;
			double sumx = 0.0;
			double weight = 0.0;
			double sumy = 0.0;
			double cx, cy;
			int total;
			int max = int.MinValue;
			int min = int.MaxValue;
			int cmax = int.MinValue;
			int cmin = int.MaxValue;

			// Keeps the per-pixel sums, so the later passes need not read the bitmap again.
			int[] A = new int[bitmap.Width * bitmap.Height];

			//cg point
			Point cgP = new Point(0, 0);
			Point cgD = new Point(0, 0);

			double sigma = 0.0;

			bool bell_track = false;
			bool bell_peak = false;

			// Sigma is a percentage of the frame width; width 200 and 10 give 20. While tracking,
			// sums are weighted around old_track before thresholding; otherwise the peak is
			// located first.
			if (CurS.UseBellcurve)
			{
				sigma = BD.Width * (CurS.Bellcurvewidth / 100.0);

				bell_track = pForm.tracking;
				bell_peak = !pForm.tracking;
			}

			// 24bpp data in GDI+ is stored as blue, green, red.
			byte* p0 = (byte*)BD.Scan0;

			for (y = 0; y < BD.Height; y++)
			{
				for (x = 0; x < BD.Width; x++)
				{
					idx = BD.Stride * y + length * x;

					total = p0[idx] + p0[idx + 1] + p0[idx + 2];

					if (total > cmax) cmax = total;
					if (total < cmin) cmin = total;

					// Multiplies by exp(−d²/σ²), so a pixel σ away from old_track keeps about 37 %
					// of its sum.
					if (bell_track)
					{
						double difx = old_track.X - x;
						double dify = old_track.Y - y;
						total = (int)(total * Math.Exp(-(difx * difx + dify * dify) / (sigma * sigma)));
					}

					if (total > max) max = total;
					if (total < min) min = total;

					A[BD.Width * y + x] = total;
				}
			}

			// For example, min 30, max 630 and level 0.5 give a threshold of 330.
			if (CurS.darkpoint)
				threshold = (max - min) * CurS.darklevel + min;
			else
				threshold = (max - min) * CurS.brightlevel + min;

			// Finds the 3 × 3 box sum with the highest value (or lowest in dark mode), repeating
			// edge pixels, and uses it as the bell centre. Ties keep the first position in scan
			// order.
			if (bell_peak)
			{
				int Cmax = int.MinValue;
				int Cmin = int.MaxValue;

				for (y = 0; y < BD.Height; y++)
				{
					for (x = 0; x < BD.Width; x++)
					{
						int X1 = (x == 0) ? x : x - 1;
						int X2 = (x == BD.Width - 1) ? x : x + 1;
						int Y1 = (y == 0) ? y : y - 1;
						int Y2 = (y == BD.Height - 1) ? y : y + 1;

						int a1 = A[BD.Width * Y1 + X1];
						int a2 = A[BD.Width * y + X1];
						int a3 = A[BD.Width * Y2 + X1];
						int a4 = A[BD.Width * Y1 + x];
						int a5 = A[BD.Width * y + x];
						int a6 = A[BD.Width * Y2 + x];
						int a7 = A[BD.Width * Y1 + X2];
						int a8 = A[BD.Width * y + X2];
						int a9 = A[BD.Width * Y2 + X2];

						total = a1 + a2 + a3 + a4 + a5 + a6 + a7 + a8 + a9;
						if (total > Cmax) { Cmax = total; cgP = new Point(x, y); }
						if (total < Cmin) { Cmin = total; cgD = new Point(x, y); }
					}
				}

				if (CurS.darkpoint)
					old_track = cgD;
				else
					old_track = cgP;
			}

			for (y = 0; y < BD.Height; y++)
			{
				for (x = 0; x < BD.Width; x++)
				{
					double ii = 0.0;

					total = A[BD.Width * y + x];

					// In dark mode the weight grows with darkness, 765 minus the sum.
					if (CurS.darkpoint)
					{
						if (total < threshold) ii = (765 - total) * CurS.sensitization;
					}
					else
					{
						if (total > threshold) ii = total * CurS.sensitization;
					}

					if (ii > 0)
					{
						if (bell_peak)
						{
							// Gaussian is passed σ² and divides by it directly, matching the
							// weighting used while tracking.
							ii *= Gaussian(old_track, new Point(x, y), sigma * sigma);
						}

						weight += ii;
						sumx += ii * x;
						sumy += ii * y;
					}
				}
			}

			A = null;

			// When no pixel passes the threshold, the centre is reported as (−1, −1).
			if (weight > 0)
			{
				cx = sumx / weight;
				cy = sumy / weight;
			}
			else
			{
				cx = -1;
				cy = -1;
			}

			// While tracking, the next bell centre follows the truncated centroid, or falls back
			// to the frame centre when nothing was found.
			if (bell_track)
			{
				if (weight > 0)
					old_track = new Point((int)cx, (int)cy);
				else
					old_track = new Point(BD.Width / 2, BD.Height / 2);
			}

			// Raw contrast as a fraction of full scale; sums of 100..700 give about 0.78. It stays
			// 0 when nothing was found.
			double r = 0;
			if (weight > 0)
				r = Math.Abs((cmax - cmin) / 765.0);

			position O = new position(DateTime.Now, new point(cx, cy), r);

			this.P.add(O);

			// Adds the sample to the learning buffer only while the index is below 5 and that
			// buffer has room.
			if (pForm.lean < 5)
			{
				if (pForm.LEAN[pForm.lean].B.P.count < pForm.LEAN[pForm.lean].B.P.length)
				{
					pForm.LEAN[pForm.lean].B.P.add(O);
				}
			}


			int len1, len2;
			int ix = (int)(cx);
			int iy = (int)(cy);
			byte[] col = { 128, 128, 128 };

			byte* p = (byte*)BD.Scan0;

			// The brightness window reads the raw pixel at the centroid before the crosshairs are
			// drawn.
			if (this.bright != null && this.bright.Visible && ix >= 0 && iy >= 0)
			{
				int c = (BD.Stride * iy + length * ix);
				this.bright.Blue = p[c++];
				this.bright.Green = p[c++];
				this.bright.Red = p[c++];

				this.bright.grayscale();
			}

			// Grey lines through the frame centre leave a gap of len2 on each side. The centroid
			// cross is inverted from len2 to len1 out; iy 100 gives an upper arm over rows 80..95.
			len1 = 20;
			len2 = 5;

			for (y = 0; y <= BD.Height / 2 - len2; y++) bset(p, BD.Stride, length, BD.Width / 2, y);
			for (y = BD.Height / 2 + len2; y < BD.Height; y++) bset(p, BD.Stride, length, BD.Width / 2, y);
			for (x = 0; x <= BD.Width / 2 - len2; x++) bset(p, BD.Stride, length, x, BD.Height / 2);
			for (x = BD.Width / 2 + len2; x < BD.Width; x++) bset(p, BD.Stride, length, x, BD.Height / 2);

			// Excludes the (−1, −1) no-detection result.
			if (ix > 0 && iy > 0)
			{
				for (y = (iy - len1) < 0 ? 0 : iy - len1; y <= ((iy - len2) < BD.Height ? (iy - len2) : BD.Height - 1); y++) aset(p, BD.Stride, length, ix, y);
				for (y = (iy + len2) < 0 ? 0 : iy + len2; y <= ((iy + len1) < BD.Height ? (iy + len1) : BD.Height - 1); y++) aset(p, BD.Stride, length, ix, y);
				for (x = (ix - len1) < 0 ? 0 : ix - len1; x <= ((ix - len2) < BD.Width ? (ix - len2) : BD.Width - 1); x++) aset(p, BD.Stride, length, x, iy);
				for (x = (ix + len2) < 0 ? 0 : ix + len2; x <= ((ix + len1) < BD.Width ? (ix + len1) : BD.Width - 1); x++) aset(p, BD.Stride, length, x, iy);
			}

			bitmap.UnlockBits(BD);

			BD = null;

			// The picture box gets its own copy, and its previous image is disposed.
			if (pForm.CapturedPicBox.Image != null)
			{
				pForm.CapturedPicBox.Image.Dispose();
			}
			pForm.CapturedPicBox.Image = new Bitmap(bitmap);
		}


		/// <summary>
		/// Inverting each channel keeps the mark visible on any background, and inverting twice
		/// restores the pixel.
		/// </summary>
		unsafe private void aset(byte* p, int stride, int length, int x, int y)
		{
			int idx = stride * y + length * x;

			p[idx] ^= 255;
			p[idx + 1] ^= 255;
			p[idx + 2] ^= 255;
		}


		/// <summary>
		/// Sets the pixel to mid-grey.
		/// </summary>
		unsafe private void bset(byte* p, int stride, int length, int x, int y)
		{
			int idx = stride * y + length * x;

			p[idx] = 128;
			p[idx + 1] = 128;
			p[idx + 2] = 128;
		}

		/// <summary>
		/// Returns exp(−d²/r), where r is already a squared width; d² 100 and r 400 give about
		/// 0.78.
		/// </summary>
		public double Gaussian(Point p1, Point p2, double r)
		{
			double e = (p1.X - p2.X);
			double f = (p1.Y - p2.Y);

			if (r == 0.0) r = double.MinValue;

			return Math.Exp(-(e * e + f * f) / r);
		}

		/// <summary>
		/// Saves the current frame as a BMP under the settings path, using the default name when
		/// none is set; it returns true whenever the save does not throw.
		/// </summary>
		public bool get_DarkImage()
		{
			if (CurS.DarkImage == "") CurS.DarkImage = CurS.DefDarkImage;

			lock (lockkey)
			{
				CAPbm.Save(Setting.xml_path() + CurS.DarkImage, ImageFormat.Bmp);
			}

			return true;
		}

		/// <summary>
		/// Copies the frame through the bitmap setter so it is stored under the lock.
		/// </summary>
		private void New_Bitmap(Bitmap b)
		{
			if (b != null) this.bitmap = b;
		}

		/// <summary>
		/// Drops the cached snapshot first, so the passes run on a fresh frame. The n passes are
		/// 100 ms apart, and each one masks the spot it found so the next pass finds another.
		/// </summary>
		public void get_Brightest(int n)
		{
			CAPbmclonetimer_Tick(this, new EventArgs());

			for (int i = 0; i < n; i++)
			{
				get_Brightest();
				System.Threading.Thread.Sleep(100);
			}
		}

		/// <summary>
		/// Number of passes made on the current snapshot.
		/// </summary>
		private int trycount = 0;

		/// <summary>
		/// Stops the expiry timer during the search and restarts it afterwards, so the snapshot
		/// survives 5 s after the last pass. Each pass finds the strongest 3 × 3 box, takes the
		/// centroid around it, masks that area on the snapshot and moves the scope there.
		/// </summary>
		public unsafe void get_Brightest()
		{
			this.CAPbmclonetimer.Stop();

			if (CAPbm == null) return;

			// A new snapshot is taken when none exists or after 10 passes; the getter returns a
			// copy this method owns.
			if (CAPbmclone == null || trycount >= 10)
			{
				if (CAPbmclone != null) CAPbmclone.Dispose();
				CAPbmclone = this.bitmap;
				trycount = 0;
			}

			if (CAPbmclone == null) return;

			int n = 0;
			int x, y;

			while (true)
			{
				int x0 = 0, y0 = 0, x1 = 0, y1 = 0;

				int length = DScap.length;
				int width = CAPbmclone.Width;
				int height = CAPbmclone.Height;

				int total;
				int max = int.MinValue;
				int min = int.MaxValue;
				int cmax = int.MinValue;
				int cmin = int.MaxValue;

				BitmapData BD = CAPbmclone.LockBits(
					new Rectangle(0, 0, CAPbmclone.Width, CAPbmclone.Height),
					ImageLockMode.ReadWrite,
					PixelFormat.Format24bppRgb);

				int width2 = BD.Width;
				int height2 = BD.Height;
				int stride = BD.Stride;

				// Peaks are searched only where the scope square fits; W 64 on a 640-wide frame
				// limits x to 32..607.
				int scopeHH = DScap.H / 2;
				int scopeHW = DScap.W / 2;

				int yend = height2 - scopeHH;
				int xend = width2 - scopeHW;

				int[] A = new int[height2 * width2];
				byte* p0 = (byte*)BD.Scan0;

				int X, X1, X2, Y1, Y2;
				int[] z = new int[9];

				int i;

				for (y = 0; y < height2; y++)
				{
					for (x = 0; x < width2; x++)
					{
						X = (x == 0) ? x : x - 1;
						X1 = (x == width2 - 1) ? x : x + 1;
						Y1 = (y == 0) ? y : y - 1;
						Y2 = (y == height2 - 1) ? y : y + 1;

						z[0] = stride * y + length * x;
						z[1] = stride * Y1 + length * X;
						z[2] = stride * y + length * X;
						z[3] = stride * Y2 + length * X;
						z[4] = stride * Y1 + length * x;
						z[5] = stride * Y2 + length * x;
						z[6] = stride * Y1 + length * X1;
						z[7] = stride * y + length * X1;
						z[8] = stride * Y2 + length * X1;

						total = p0[z[0]] + p0[z[0] + 1] + p0[z[0] + 2];

						A[width2 * y + x] = total;

						// The box sum is only built inside that search area, while A holds every
						// pixel for the centroid.
						if (scopeHW <= x && x < xend &&
							scopeHH <= y && y < yend)
						{
							if (total > max) max = total;
							if (total < min) min = total;

							for (i = 1; i < z.Length; i++)
								total += p0[z[i]] + p0[z[i] + 1] + p0[z[i] + 2];

							if (total > cmax) { cmax = total; x1 = x; y1 = y; }
							if (total < cmin) { cmin = total; x0 = x; y0 = y; }
						}
					}
				}

				// Dark mode uses the lowest box sum, bright mode the highest.
				if (CurS.darkpoint)
				{
					x = x0;
					y = y0;
				}
				else
				{
					x = x1;
					y = y1;
				}

				Point cgP = new Point(x, y);

				double threshold = 0.0, sumx = 0.0, weight = 0.0, sumy = 0.0;
				// Sigma is already squared here and is based on the scope width rather than the
				// frame width.
				double sigma = Math.Pow(DScap.W * (CurS.Bellcurvewidth / 100.0), 2);

				if (CurS.darkpoint)
					threshold = (max - min) * CurS.darklevel + min;
				else
					threshold = (max - min) * CurS.brightlevel + min;

				double ii = 0.0;

				for (y = 0; y < height; y++)
				{
					for (x = 0; x < width; x++)
					{
						ii = 0.0;
						total = A[width * y + x];
						if (CurS.darkpoint)
						{
							if (total < threshold) ii = (765 - total) * CurS.sensitization;
						}
						else
						{
							if (total > threshold) ii = total * CurS.sensitization;
						}

						if (ii > 0)
						{
							ii *= Gaussian(cgP, new Point(x, y), sigma);

							weight += ii;
							sumx += ii * x;
							sumy += ii * y;
						}
					}
				}

				A = null;

				int n1 = 0;
				int n2 = 0;

				if (weight > 0)
				{
					x = (int)(sumx / weight);
					y = (int)(sumy / weight);

					byte* pt = (byte*)BD.Scan0;

					// The mask uses a fixed 3 bytes per pixel, matching the 24bpp lock.
					int kyori = 3;
					// The mask side is masksize, or the scope width when masksize is 0; x 100 with
					// side 64 covers 68..132, clamped to the frame.
					int size = this.CurS.masksize == 0 ? this.ScopeSize.Width : this.CurS.masksize;

					int sstop = y - size / 2;
					int sbottom = y + size / 2;
					int sleft = x - size / 2;
					int sright = x + size / 2;

					if (sstop < 0) sstop = 0;
					if (sbottom >= this.CAPbmclone.Height) sbottom = this.CAPbmclone.Height - 1;
					if (sleft < 0) sleft = 0;
					if (sright >= this.CAPbmclone.Width) sright = this.CAPbmclone.Width - 1;

					int i1, i2, idx;

					for (i1 = sstop; i1 <= sbottom; i1++)
					{
						for (i2 = sleft; i2 <= sright; i2++)
						{
							idx = BD.Stride * i1 + kyori * i2;
							// Pixels past the threshold are counted before they are overwritten.
							if (CurS.omit_bigstar)
							{
								n2++;
								total = pt[idx] + pt[idx + 1] + pt[idx + 2];
								if (CurS.darkpoint)
								{
									if (total < threshold) n1++;
								}
								else
								{
									if (total > threshold) n1++;
								}
							}

							// Painting the spot white in dark mode, or black in bright mode, hides
							// it from later passes on the same snapshot.
							if (CurS.darkpoint)
							{
								pt[idx] = pt[idx + 1] = pt[idx + 2] = 255;
							}
							else
							{
								pt[idx] = pt[idx + 1] = pt[idx + 2] = 0;
							}
						}
					}
				}
				else
				{
					// With no pixel past the threshold, the scope is moved to the frame centre.
					x = width / 2;
					y = height / 2;
				}

				CAPbmclone.UnlockBits(BD);
				BD = null;

				// A spot filling too much of its mask is rejected; for example 2000 of 4225 pixels
				// gives 0.47, compared with starsize. The search then repeats on the masked
				// snapshot.
				if (this.CurS.omit_bigstar && n2 > 0 && ((double)n1 / n2) > this.CurS.starsize)
				{
					// Gives up after 101 tries and moves to the last result.
					if (n++ >= 100) break;
					Application.DoEvents();
					continue;
				}

				break;
			}

			trycount++;

			this.move_scope(x, y);

			this.CAPbmclonetimer.Start();

		}

		/// <summary>
		/// Releases the snapshot under the lock so the next search takes a fresh frame.
		/// </summary>
		private void CAPbmclonetimer_Tick(object sender, EventArgs e)
		{
			this.CAPbmclonetimer.Stop();

			lock (lockkey)
			{
				if (CAPbmclone != null)
				{
					CAPbmclone.Dispose();
					CAPbmclone = null;
					trycount = 0;
				}
			}
		}

		/// <summary>
		/// Restores the device name and the window position from the settings.
		/// </summary>
		private void Video_Load(object sender, EventArgs e)
		{
			old_device = CurS.VIDEOname;
			this.Location = pForm.S.current.Location_video;
		}

		/// <summary>
		/// A user close only hides the form; other close reasons dispose the MTV window. The scope
		/// and window position are saved in both cases.
		/// </summary>
		public void Video_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (e.CloseReason == System.Windows.Forms.CloseReason.UserClosing)
			{
				this.Visible = false;
				e.Cancel = true;
			}
			else
			{
				if (mtv != null) mtv.Dispose();
			}
			save_scope();

			pForm.S.current.Location_video = this.Location;
		}

		/// <summary>
		/// Resets Multiplier to −1 first. A sender whose text is "settings" creates the MTV object
		/// once and reads all values without showing it; any other sender toggles the MTV window.
		/// </summary>
		public void MTVtool_Click(object sender, EventArgs e)
		{
			Multiplier = -1;

			if (sender.ToString() == "settings")
			{
				if (pForm.S.current.IOtype == 0 && pForm.port.isOpen)
				{
					if (mtv == null)
					{
						mtv = new MTVS85(pForm);
						mtv.read_all();
					}
				}
			}
			else
			{
				if (mtv != null && mtv.Visible)
				{
					mtv.Close();
					mtv.Dispose();
					mtv = null;
				}
				else
				{
					if (pForm.S.current.IOtype == 0 && pForm.port.isOpen)
					{
						if (mtv != null) mtv.Dispose();
						mtv = new MTVS85(pForm);
						mtv.Show();
					}
				}
			}
		}

		/// <summary>
		/// Polls Already_got every 100 ms up to 50 times (about 5 s); it returns −1 when there is
		/// no MTV window or the count runs out.
		/// </summary>
		internal int get_multiplier()
		{
			if (mtv == null) return -1;

			int n = 50;
			while (!mtv.Already_got && n > 0)
			{
				Thread.Sleep(100);
				n--;
			}

			if (n > 0)
			{
				Multiplier = mtv.multiplier;
			}
			else
			{
				Multiplier = -1;
			}

			return Multiplier;
		}

		/// <summary>
		/// Toggles the centre brightness window, creating a new one each time it is opened.
		/// </summary>
		private void brightness_Click(object sender, EventArgs e)
		{
			if (bright != null && bright.Visible)
			{
				bright.Close();
				bright.Dispose();
				bright = null;
			}
			else
			{
				if (bright != null) bright.Dispose();

				bright = new brightness(pForm);

				bright.Show();
			}
		}

		/// <summary>
		/// Flips the Metcalfe direction flag.
		/// </summary>
		private void Metcalfe_rev_Click(object sender, EventArgs e)
		{
			if (mtcf != null)
			{
				mtcf.metcalfe_rev = !mtcf.metcalfe_rev;
			}
		}

		#region Dispose

		/// <summary>
		/// Releases the regions, Graphics and bitmaps this form owns before the designer
		/// components.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (r1 != null)
					r1.Dispose();

				if (r2 != null)
					r2.Dispose();

				if (BAKgr != null)
					BAKgr.Dispose();

				if (BAKbm != null)
					BAKbm.Dispose();

				if (CAPbm != null)
					CAPbm.Dispose();

				if (CAPbmclone != null)
					CAPbmclone.Dispose();

				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Video));
			this.videoPanel = new System.Windows.Forms.Panel();
			this.Backpanel = new System.Windows.Forms.PictureBox();
			this.render_timer = new System.Windows.Forms.Timer(this.components);
			this.contextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.toolStripTextBox1 = new System.Windows.Forms.ToolStripTextBox();
			this.Metcalfe_ONOFF = new System.Windows.Forms.ToolStripMenuItem();
			this.Metcalfe_p1 = new System.Windows.Forms.ToolStripMenuItem();
			this.Metcalfe_p2 = new System.Windows.Forms.ToolStripMenuItem();
			this.Metcalfe_set = new System.Windows.Forms.ToolStripMenuItem();
			this.Metcalfe_ref = new System.Windows.Forms.ToolStripMenuItem();
			this.Metcalfe_cmplt = new System.Windows.Forms.ToolStripMenuItem();
			this.Metcalfe_rev = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripTextBox2 = new System.Windows.Forms.ToolStripTextBox();
			this.MTVtool = new System.Windows.Forms.ToolStripMenuItem();
			this.originalsize = new System.Windows.Forms.ToolStripMenuItem();
			this.scope_size = new System.Windows.Forms.ToolStripMenuItem();
			this.scopesize = new System.Windows.Forms.ToolStripComboBox();
			this.brightness = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripTextBox3 = new System.Windows.Forms.ToolStripTextBox();
			this.Metcalfe_close = new System.Windows.Forms.ToolStripMenuItem();
			this.CAPbmclonetimer = new System.Windows.Forms.Timer(this.components);
			((System.ComponentModel.ISupportInitialize)(this.Backpanel)).BeginInit();
			this.contextMenu.SuspendLayout();
			this.SuspendLayout();
			// 
			// videoPanel
			// 
			this.videoPanel.BackColor = System.Drawing.Color.Transparent;
			this.videoPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.videoPanel.Enabled = false;
			this.videoPanel.Location = new System.Drawing.Point(0, 0);
			this.videoPanel.Margin = new System.Windows.Forms.Padding(0);
			this.videoPanel.Name = "videoPanel";
			this.videoPanel.Size = new System.Drawing.Size(168, 110);
			this.videoPanel.TabIndex = 0;
			// 
			// Backpanel
			// 
			this.Backpanel.BackColor = System.Drawing.Color.White;
			this.Backpanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.Backpanel.Enabled = false;
			this.Backpanel.Location = new System.Drawing.Point(0, 0);
			this.Backpanel.Margin = new System.Windows.Forms.Padding(0);
			this.Backpanel.Name = "Backpanel";
			this.Backpanel.Size = new System.Drawing.Size(168, 110);
			this.Backpanel.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.Backpanel.TabIndex = 0;
			this.Backpanel.TabStop = false;
			// 
			// render_timer
			// 
			this.render_timer.Enabled = true;
			this.render_timer.Interval = 250;
			this.render_timer.Tick += new System.EventHandler(this.render_scope);
			// 
			// contextMenu
			// 
			this.contextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripTextBox1,
            this.Metcalfe_ONOFF,
            this.Metcalfe_p1,
            this.Metcalfe_p2,
            this.Metcalfe_set,
            this.Metcalfe_ref,
            this.Metcalfe_cmplt,
            this.Metcalfe_rev,
            this.toolStripTextBox2,
            this.MTVtool,
            this.originalsize,
            this.scope_size,
            this.brightness,
            this.toolStripTextBox3,
            this.Metcalfe_close});
			this.contextMenu.Name = "contextMenu";
			this.contextMenu.ShowImageMargin = false;
			this.contextMenu.Size = new System.Drawing.Size(186, 337);
			this.contextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenu_Opening);
			// 
			// toolStripTextBox1
			// 
			this.toolStripTextBox1.BackColor = System.Drawing.SystemColors.Control;
			this.toolStripTextBox1.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			this.toolStripTextBox1.Name = "toolStripTextBox1";
			this.toolStripTextBox1.ReadOnly = true;
			this.toolStripTextBox1.Size = new System.Drawing.Size(150, 19);
			this.toolStripTextBox1.Text = "― メトカーフ設定 ―";
			// 
			// Metcalfe_ONOFF
			// 
			this.Metcalfe_ONOFF.Name = "Metcalfe_ONOFF";
			this.Metcalfe_ONOFF.Size = new System.Drawing.Size(185, 22);
			this.Metcalfe_ONOFF.Text = "メトカーフ有効";
			this.Metcalfe_ONOFF.Click += new System.EventHandler(this.Mode_set);
			// 
			// Metcalfe_p1
			// 
			this.Metcalfe_p1.Name = "Metcalfe_p1";
			this.Metcalfe_p1.Size = new System.Drawing.Size(185, 22);
			this.Metcalfe_p1.Text = "P1設定";
			this.Metcalfe_p1.Visible = false;
			this.Metcalfe_p1.Click += new System.EventHandler(this.P1_set);
			// 
			// Metcalfe_p2
			// 
			this.Metcalfe_p2.Name = "Metcalfe_p2";
			this.Metcalfe_p2.Size = new System.Drawing.Size(185, 22);
			this.Metcalfe_p2.Text = "P2設定";
			this.Metcalfe_p2.Visible = false;
			this.Metcalfe_p2.Click += new System.EventHandler(this.P2_set);
			// 
			// Metcalfe_set
			// 
			this.Metcalfe_set.Name = "Metcalfe_set";
			this.Metcalfe_set.Size = new System.Drawing.Size(185, 22);
			this.Metcalfe_set.Text = "移動時間設定";
			this.Metcalfe_set.Visible = false;
			this.Metcalfe_set.Click += new System.EventHandler(this.Interval_set);
			// 
			// Metcalfe_ref
			// 
			this.Metcalfe_ref.Name = "Metcalfe_ref";
			this.Metcalfe_ref.Size = new System.Drawing.Size(185, 22);
			this.Metcalfe_ref.Text = "設定値の参照";
			this.Metcalfe_ref.Click += new System.EventHandler(this.Show_setting);
			// 
			// Metcalfe_cmplt
			// 
			this.Metcalfe_cmplt.Name = "Metcalfe_cmplt";
			this.Metcalfe_cmplt.Size = new System.Drawing.Size(185, 22);
			this.Metcalfe_cmplt.Text = "設定を完了";
			this.Metcalfe_cmplt.Visible = false;
			this.Metcalfe_cmplt.Click += new System.EventHandler(this.Mode2_set);
			// 
			// Metcalfe_rev
			// 
			this.Metcalfe_rev.Name = "Metcalfe_rev";
			this.Metcalfe_rev.Size = new System.Drawing.Size(185, 22);
			this.Metcalfe_rev.Text = "方向反転";
			this.Metcalfe_rev.Click += new System.EventHandler(this.Metcalfe_rev_Click);
			// 
			// toolStripTextBox2
			// 
			this.toolStripTextBox2.BackColor = System.Drawing.SystemColors.Control;
			this.toolStripTextBox2.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			this.toolStripTextBox2.Name = "toolStripTextBox2";
			this.toolStripTextBox2.ReadOnly = true;
			this.toolStripTextBox2.Size = new System.Drawing.Size(120, 19);
			this.toolStripTextBox2.Text = "―― その他 ―――";
			// 
			// MTVtool
			// 
			this.MTVtool.Name = "MTVtool";
			this.MTVtool.Size = new System.Drawing.Size(185, 22);
			this.MTVtool.Text = "MTV設定ツール";
			this.MTVtool.Visible = false;
			this.MTVtool.Click += new System.EventHandler(this.MTVtool_Click);
			// 
			// originalsize
			// 
			this.originalsize.Name = "originalsize";
			this.originalsize.Size = new System.Drawing.Size(185, 22);
			this.originalsize.Text = "原寸表示";
			this.originalsize.Click += new System.EventHandler(this.originalsize_Click);
			// 
			// scope_size
			// 
			this.scope_size.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.scopesize});
			this.scope_size.Name = "scope_size";
			this.scope_size.Size = new System.Drawing.Size(185, 22);
			this.scope_size.Text = "スコープ・サイズ";
			// 
			// scopesize
			// 
			this.scopesize.Items.AddRange(new object[] {
            "0.05",
            "0.06",
            "0.07",
            "0.08",
            "0.09",
            "0.1"});
			this.scopesize.Name = "scopesize";
			this.scopesize.Size = new System.Drawing.Size(75, 26);
			this.scopesize.SelectedIndexChanged += new System.EventHandler(this.scopesize_IndexChanged);
			// 
			// brightness
			// 
			this.brightness.Name = "brightness";
			this.brightness.Size = new System.Drawing.Size(185, 22);
			this.brightness.Text = "中心輝度";
			this.brightness.Click += new System.EventHandler(this.brightness_Click);
			// 
			// toolStripTextBox3
			// 
			this.toolStripTextBox3.BackColor = System.Drawing.SystemColors.Control;
			this.toolStripTextBox3.Name = "toolStripTextBox3";
			this.toolStripTextBox3.Size = new System.Drawing.Size(120, 25);
			this.toolStripTextBox3.Text = "―――――――――";
			// 
			// Metcalfe_close
			// 
			this.Metcalfe_close.Name = "Metcalfe_close";
			this.Metcalfe_close.Size = new System.Drawing.Size(185, 22);
			this.Metcalfe_close.Text = "閉じる";
			// 
			// CAPbmclonetimer
			// 
			this.CAPbmclonetimer.Interval = 5000;
			this.CAPbmclonetimer.Tick += new System.EventHandler(this.CAPbmclonetimer_Tick);
			// 
			// Video
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(168, 110);
			this.Controls.Add(this.videoPanel);
			this.Controls.Add(this.Backpanel);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "Video";
			this.Text = "画像モニタ";
			this.Load += new System.EventHandler(this.Video_Load);
			this.MouseWheel += new System.Windows.Forms.MouseEventHandler(this.CaptureForm_MouseWheel);
			this.DoubleClick += new System.EventHandler(this.CaptureForm_DoubleClick);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.CaptureForm_MouseDown);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Video_FormClosing);
			this.Resize += new System.EventHandler(this.Video_Resize);
			this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.CaptureForm_MouseMove);
			((System.ComponentModel.ISupportInitialize)(this.Backpanel)).EndInit();
			this.contextMenu.ResumeLayout(false);
			this.contextMenu.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion

		private System.ComponentModel.IContainer components;
		internal System.Windows.Forms.Panel videoPanel;
		internal System.Windows.Forms.PictureBox Backpanel;
		private System.Windows.Forms.ContextMenuStrip contextMenu;
		private System.Windows.Forms.ToolStripMenuItem Metcalfe_ONOFF;
		private System.Windows.Forms.ToolStripMenuItem Metcalfe_p1;
		private System.Windows.Forms.ToolStripMenuItem Metcalfe_p2;
		private System.Windows.Forms.ToolStripMenuItem Metcalfe_set;
		private System.Windows.Forms.ToolStripMenuItem Metcalfe_ref;
		private System.Windows.Forms.ToolStripMenuItem Metcalfe_cmplt;
		private System.Windows.Forms.ToolStripMenuItem Metcalfe_close;
		private System.Windows.Forms.ToolStripMenuItem scope_size;
		private System.Windows.Forms.ToolStripTextBox toolStripTextBox1;
		private System.Windows.Forms.Timer render_timer;
		private System.Windows.Forms.ToolStripTextBox toolStripTextBox2;
		private System.Windows.Forms.ToolStripTextBox toolStripTextBox3;
		private System.Windows.Forms.ToolStripMenuItem originalsize;
		private System.Windows.Forms.ToolStripComboBox scopesize;
		private System.Windows.Forms.ToolStripMenuItem MTVtool;
		private System.Windows.Forms.Timer CAPbmclonetimer;
		private System.Windows.Forms.ToolStripMenuItem brightness;
		private System.Windows.Forms.ToolStripMenuItem Metcalfe_rev;
	}
}
