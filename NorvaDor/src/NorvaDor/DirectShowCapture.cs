/*
 * Grabs frames from a DirectShow video input device and turns each one into a top-down 24-bit
 * bitmap. The constructor opens device n with the requested format and keeps what the device
 * accepted; capture runs only when frames are 3 bytes per pixel. Each Capture call subtracts the
 * dark frame if sizes match, hands the full frame to get_new_bitmap, shows a copy on the panel,
 * then scales the scope rectangle centred at X,Y to the picture box for CaptureCompleted. Both
 * event bitmaps are disposed right after the handlers return, so handlers must copy anything they
 * keep.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NorvaDor
{
	/// <summary>
	/// ビデオ・デバイスからの取り込み。スコープ（X, Y が中心、W, H が大きさ、ビデオの画素）の
	/// 範囲を CapturedPicBox の大きさにして CaptureCompleted で渡し、全体を get_new_bitmap で渡す。
	/// </summary>
	public class DirectShowCapture : IDisposable
	{
		public delegate void CaptureCompletedEventHandler(Bitmap bitmap);
		public delegate void CaptureCompletedEventpreHandler(Bitmap bitmap);
		public event CaptureCompletedEventHandler CaptureCompleted;
		public event CaptureCompletedEventpreHandler get_new_bitmap;

		public int X, Y, W, H;
		public int videoWidth, videoHeight;
		/// <summary>１画素のバイト数</summary>
		public int length;
		public bool isActive = false;
		/// <summary>ダーク画像：各フレームから引く（なければ null）</summary>
		public Bitmap dark;

		private DShow.Device.DsDevice device;
		private Panel panel;
		private PictureBox picture;
		private string subtype;
		private int frameRate;

		public DirectShowCapture(main pForm, Panel panel, int n, PictureBox picture, string subtype, int frameRate, int width, int height)
		{
			this.panel = panel;
			this.picture = picture;
			ArrayList devices;
			DShow.Device.DsDev.GetDevicesOfCat(DShow.FilterCategory.VideoInputDevice, out devices);
			// With no devices or an index out of range, device stays null and isActive stays
			// false, so Capture does nothing.
			if (devices == null || n < 0 || n >= devices.Count) return;

			device = (DShow.Device.DsDevice)devices[n];
			// Parameters are passed by ref, and the values stored next are those written back by
			// Open, which may differ from the request.
			device.Open(ref subtype, ref frameRate, ref width, ref height);
			this.subtype = subtype;
			this.frameRate = frameRate;
			DShow.DsBITMAPINFOHEADER header = device.Header;
			videoWidth = header.Width;
			// A negative header height marks a top-down DIB, so the absolute value is the row
			// count.
			videoHeight = Math.Abs(header.Height);
			length = header.BitCount / 8;
			X = videoWidth / 2;
			Y = videoHeight / 2;
			// The default scope is centred, with both sides a quarter of the height, e.g. 120
			// pixels for a height of 480.
			W = H = videoHeight / 4;
			panel.BackgroundImageLayout = ImageLayout.Stretch;
			// Only 24-bit frames are handled, since to_bitmap and subtract both assume 3 bytes per
			// pixel.
			isActive = (length == 3);
		}

		public bool hasCrossbarDialog()
		{
			return device != null && device.HasCrossbar;
		}

		/// <summary>
		/// デバイスのクロスバー・ダイアログ（映像入力の選択）を出す
		/// </summary>
		public void showCrossbarDialog(IWin32Window owner)
		{
			if (hasCrossbarDialog()) device.ShowCrossbar(owner);
		}

		public void ResizeVideoWindow()
		{
			panel.Invalidate();
		}

		public void getStreamConfig(ref string subtype, ref int frameRate, ref int width, ref int height)
		{
			subtype = this.subtype;
			frameRate = this.frameRate;
			width = videoWidth;
			height = videoHeight;
		}

		/// <summary>
		/// １フレーム取り込む：ダークを引き、ビデオ画面に出し、全体とスコープの画像を渡す
		/// </summary>
		public void Capture()
		{
			if (!isActive) return;
			Bitmap frame = to_bitmap(device.Grab(), device.Header);
			if (dark != null && dark.Size == frame.Size) subtract(frame, dark);

			if (get_new_bitmap != null) get_new_bitmap(frame);

			// The old background is disposed only after the new one is set, so the panel never
			// holds a disposed image.
			Image old = panel.BackgroundImage;
			// A copy is used because frame is disposed later in this method.
			panel.BackgroundImage = new Bitmap(frame);
			if (old != null) old.Dispose();

			Bitmap scope = new Bitmap(picture.Width, picture.Height, PixelFormat.Format24bppRgb);
			using (Graphics g = Graphics.FromImage(scope))
			{
				g.Clear(Color.Black);
				g.InterpolationMode = InterpolationMode.Bilinear;
				g.PixelOffsetMode = PixelOffsetMode.Half;
				// Integer halving sets the source rectangle: W = 120 centred at X = 320 reads
				// columns 260 through 379.
				g.DrawImage(frame, new Rectangle(0, 0, scope.Width, scope.Height),
					new Rectangle(X - W / 2, Y - H / 2, W, H), GraphicsUnit.Pixel);
			}
			frame.Dispose();
			if (CaptureCompleted != null) CaptureCompleted(scope);
			// Disposed right after the event, so a handler cannot keep scope itself.
			scope.Dispose();
		}

		/// <summary>
		/// ボトムアップの 24 ビット DIB を上から順のビットマップにする
		/// </summary>
		private static Bitmap to_bitmap(byte[] dib, DShow.DsBITMAPINFOHEADER header)
		{
			int width = header.Width, height = Math.Abs(header.Height);
			// DIB rows are padded to a multiple of 4 bytes: a width of 641 gives 1923 bytes,
			// rounded up to 1924.
			int stride = (width * 3 + 3) & ~3;
			Bitmap b = new Bitmap(width, height, PixelFormat.Format24bppRgb);
			BitmapData d = b.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
			for (int y = 0; y < height; y++)
			{
				// A positive header height means rows are stored bottom-up, so output row y reads
				// source row height-1-y.
				int src = (header.Height > 0 ? height - 1 - y : y) * stride;
				Marshal.Copy(dib, src, new IntPtr(d.Scan0.ToInt64() + (long)y * d.Stride), width * 3);
			}
			b.UnlockBits(d);
			return b;
		}

		/// <summary>
		/// ダーク画像を引く（0 で止める）
		/// </summary>
		private static unsafe void subtract(Bitmap frame, Bitmap dark)
		{
			// Both bitmaps are locked with the frame's rectangle; Capture calls this only when
			// dark has the same size.
			Rectangle r = new Rectangle(0, 0, frame.Width, frame.Height);
			BitmapData f = frame.LockBits(r, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
			BitmapData k = dark.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
			for (int y = 0; y < r.Height; y++)
			{
				byte* pf = (byte*)f.Scan0 + y * f.Stride;
				byte* pk = (byte*)k.Scan0 + y * k.Stride;
				// Each byte is one colour channel, and the difference stops at 0: 10 - 25 gives 0,
				// not a wrapped 241.
				for (int i = 0; i < r.Width * 3; i++)
					pf[i] = (byte)(pf[i] > pk[i] ? pf[i] - pk[i] : 0);
			}
			dark.UnlockBits(k);
			frame.UnlockBits(f);
		}

		public void Dispose()
		{
			// Clearing isActive first makes any later Capture call return at once.
			isActive = false;
			Image old = panel.BackgroundImage;
			panel.BackgroundImage = null;
			if (old != null) old.Dispose();
			if (dark != null) dark.Dispose();
			dark = null;
		}
	}
}
