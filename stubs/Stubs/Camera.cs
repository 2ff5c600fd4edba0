// Stand-in: the DirectShow video device list and the camera. There is no DirectShow or camera
// here; the one device listed is a camera looking at the simulated rig's sky: a few stars of
// different brightness on a dark, slightly noisy background, at the place where the rig's mount
// points, and a few hot pixels of the sensor. Its settings registers (read through the
// controller's custom relay) are the sense-up multiplier, the gain and the shutter. Its crossbar
// has two video inputs, Composite and S-Video; a plain dialog stands in for the crossbar's
// property page, picks one and keeps the choice while the program runs (the picture is the same).
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace DShow
{
	public class FilterCategory
	{
		public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
	}
}

namespace DShow.Device
{
	public class DsDevice
	{
		public string Name;

		/// <summary>Star positions on the sky (pixels at the mount's home) and their peak levels.</summary>
		static readonly double[,] stars = {
			{ 320, 240, 250 }, { 180, 130, 160 }, { 470, 330, 200 }, { 90, 400, 110 }, { 560, 90, 130 }, { 400, 170, 70 }
		};
		static readonly int[,] hot = { { 37, 52 }, { 301, 411 }, { 612, 233 }, { 333, 250 } };
		public const double Sigma = 1.8;

		public int Width = 640, Height = 480, FrameRate = 30;
		public string SubType = "RGB24";
		Random noise = new Random(1);

		/// <summary>The camera's settings registers: 0 sense-up multiplier (log2), 1 gain, 2 shutter.</summary>
		public static byte[] Registers = { 2, 128, 0 };

		/// <summary>Takes the asked format where the sensor has it, else keeps its own.</summary>
		public void Open(ref string subtype, ref int fps, ref int width, ref int height)
		{
			if (width >= 160 && width <= 1280) Width = width;
			if (height >= 120 && height <= 960) Height = height;
			if (fps >= 1 && fps <= 60) FrameRate = fps;
			subtype = SubType;
			fps = FrameRate;
			width = Width;
			height = Height;
		}

		public DsBITMAPINFOHEADER Header
		{
			get
			{
				DsBITMAPINFOHEADER h = new DsBITMAPINFOHEADER();
				h.Size = 40;
				h.Width = Width;
				h.Height = Height;
				h.Planes = 1;
				h.BitCount = 24;
				h.ImageSize = Stride * Height;
				return h;
			}
		}

		public int Stride { get { return (Width * 3 + 3) & ~3; } }

		/// <summary>The newest frame: a bottom-up 24-bit DIB, as DirectShow delivers RGB24.</summary>
		public byte[] Grab()
		{
			byte[] frame = new byte[Stride * Height];
			double ox = Stubs.Rig.X, oy = Stubs.Rig.Y;
			double gain = (1 << Registers[0]) / 4.0 * Registers[1] / 128.0;
			for (int i = 0; i < frame.Length; i++) frame[i] = (byte)(8 + noise.Next(6));
			for (int s = 0; s < stars.GetLength(0); s++)
			{
				double cx = stars[s, 0] + ox, cy = stars[s, 1] + oy;
				for (int y = (int)cy - 7; y <= (int)cy + 7; y++)
					for (int x = (int)cx - 7; x <= (int)cx + 7; x++)
					{
						if (x < 0 || y < 0 || x >= Width || y >= Height) continue;
						double d2 = (x - cx) * (x - cx) + (y - cy) * (y - cy);
						add(frame, x, y, stars[s, 2] * gain * Math.Exp(-d2 / (2 * Sigma * Sigma)));
					}
			}
			for (int h = 0; h < hot.GetLength(0); h++)
				if (hot[h, 0] < Width && hot[h, 1] < Height) add(frame, hot[h, 0], hot[h, 1], 255);
			return frame;
		}

		void add(byte[] frame, int x, int y, double level)
		{
			int i = (Height - 1 - y) * Stride + x * 3;
			for (int c = 0; c < 3; c++) frame[i + c] = (byte)Math.Min(255, frame[i + c] + level);
		}

		/// <summary>The video inputs of the camera's crossbar, and the one picked.</summary>
		public static readonly string[] Inputs = { "Composite", "S-Video" };
		public static int Input = 0;

		public bool HasCrossbar { get { return true; } }

		/// <summary>The crossbar dialog: the video input, taken on OK.</summary>
		public void ShowCrossbar(IWin32Window owner)
		{
			using (Form dialog = new Form())
			{
				dialog.Text = "Crossbar - " + Name;
				dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
				dialog.MinimizeBox = dialog.MaximizeBox = dialog.ShowInTaskbar = false;
				dialog.ClientSize = new Size(260, 90);
				Label label = new Label { Text = "Video input", Location = new Point(12, 15), AutoSize = true };
				ComboBox input = new ComboBox { Name = "input", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(100, 12), Width = 148 };
				input.Items.AddRange(Inputs);
				input.SelectedIndex = Input;
				Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(92, 52) };
				Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(173, 52) };
				dialog.Controls.AddRange(new Control[] { label, input, ok, cancel });
				dialog.AcceptButton = ok;
				dialog.CancelButton = cancel;
				if (dialog.ShowDialog(owner) == DialogResult.OK) Input = input.SelectedIndex;
			}
		}
	}

	public class DsDev
	{
		/// <summary>The devices of a category: the one stand-in camera for video input.</summary>
		public static bool GetDevicesOfCat(Guid cat, out ArrayList devs)
		{
			devs = null;
			if (cat != FilterCategory.VideoInputDevice) return false;
			// The camera looks at the rig: listing it readies the rig and its serial units.
			System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Stubs.Rig).TypeHandle);
			DsDevice camera = new DsDevice();
			camera.Name = "Rig camera (stand-in)";
			devs = new ArrayList();
			devs.Add(camera);
			return true;
		}
	}
}
