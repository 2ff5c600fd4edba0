// Stand-in: a release add-in for a camera's shutter and filter wheel. There is no camera here:
// the shutter is held open for the time asked, and the wheel is a slot number that takes time to
// turn. Its settings (slots, wheel position) are kept with protoRelease's SaveAsXML/LoadFromXML.
using System;
using System.Threading;
using System.Windows.Forms;

namespace ShutterRelease
{
	public class Shutter : b_SGR.protoRelease
	{
		/// <summary>The kept settings; public, as XmlSerializer needs.</summary>
		public class wheel
		{
			public int slots = 5;
			public int position = 0;
		}

		wheel my;
		NumericUpDown slotsBox;

		/// <summary>make_inst: build the setup window too.</summary>
		public Shutter(string folder, bool make_inst)
		{
			dll_folder = folder;
			inifile = "ShutterRelease.xml";
			my = (wheel)LoadFromXML(typeof(wheel));
			filter_no = my.position;
			if (make_inst)
			{
				InitializeComponent();
			}
		}

		private void InitializeComponent()
		{
			slotsBox = new NumericUpDown();
			Button ok = new Button();
			Label label = new Label();
			label.Text = "Filter slots";
			label.SetBounds(8, 10, 70, 20);
			slotsBox.SetBounds(80, 8, 50, 20);
			slotsBox.Minimum = 1;
			slotsBox.Maximum = 12;
			ok.Text = "OK";
			ok.SetBounds(140, 6, 50, 24);
			ok.Click += new EventHandler(ok_Click);
			this.Controls.AddRange(new Control[] { label, slotsBox, ok });
			this.ClientSize = new System.Drawing.Size(200, 38);
			this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
			this.Name = "ShutterRelease";
			this.Text = "Shutter";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.Manual;
		}

		public override bool connect
		{
			get { return connected; }
			set { connected = value; }
		}

		/// <summary>Holds the shutter open sec seconds; a negative sec only asks for the link.</summary>
		public override bool release(int sec)
		{
			if (!connected) return false;
			if (sec > 0) Thread.Sleep(sec * 1000);
			return true;
		}

		/// <summary>Turns the wheel, one slot in 200 ms, and keeps where it stands.</summary>
		public override int filter
		{
			get { return filter_no; }
			set
			{
				if (value < 0 || value >= my.slots) return;
				Thread.Sleep(200 * Math.Abs(value - filter_no));
				filter_no = value;
				my.position = value;
				SaveAsXML(my, typeof(wheel));
			}
		}

		public override bool setup()
		{
			if (slotsBox == null) return false;
			slotsBox.Value = my.slots;
			this.Location = mylocation;
			this.Show();
			return true;
		}

		private void ok_Click(object sender, EventArgs e)
		{
			my.slots = (int)slotsBox.Value;
			SaveAsXML(my, typeof(wheel));
			this.Hide();
		}

		public override void dispose()
		{
			connected = false;
			this.Close();
			this.Dispose();
		}
	}
}
