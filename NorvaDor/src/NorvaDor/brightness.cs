/*
 * Provides two small tool windows. brightness shows the R, G and B values its owner writes into
 * the public fields, plus a weighted gray value, each time grayscale is called. MetcalfMethod
 * shows the two points and the interval of the main form's video metcalfe object. When opened for
 * editing, it writes a new interval back and recalculates on OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NorvaDor
{
	/// <summary>
	/// 中心輝度：ガイド星の重心の画素の R, G, B とグレースケール
	/// </summary>
	public class brightness : Form
	{
		public int Red, Green, Blue;
		private Label values;

		public brightness(main pForm)
		{
			values = new Label();
			values.Dock = DockStyle.Fill;
			values.TextAlign = ContentAlignment.MiddleCenter;
			values.Font = new Font(FontFamily.GenericMonospace, 10F);
			this.Controls.Add(values);
			this.ClientSize = new Size(220, 60);
			this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
			this.Text = pForm.LC.get_massage("中心輝度");
			this.ShowInTaskbar = false;
		}

		/// <summary>
		/// 表示を更新する（輝度 = 0.299R + 0.587G + 0.114B）
		/// </summary>
		public void grayscale()
		{
			// Uses the BT.601 luma weights: R 200, G 100, B 50 gives 59.8 + 58.7 + 5.7 = 124.2,
			// truncated to 124.
			int gray = (int)(0.299 * Red + 0.587 * Green + 0.114 * Blue);
			// Sets the label directly, so this must be called on the UI thread.
			values.Text = "R " + Red + "  G " + Green + "  B " + Blue + "\r\nGray " + gray;
		}
	}

	/// <summary>
	/// メトカーフ設定の表示（edit のとき移動時間を分で設定する）
	/// </summary>
	public class MetcalfMethod : Form
	{
		private main pForm;
		private NumericUpDown minutes;

		public MetcalfMethod(main pForm, bool edit)
		{
			this.pForm = pForm;
			// Values are read once here; the dialog does not refresh if mtcf changes while it is
			// open.
			metcalfe m = pForm.video.mtcf;
			Label text = new Label();
			text.SetBounds(10, 10, 260, 40);
			text.Text = "P1 (" + m.P1.X + ", " + m.P1.Y + ")   P2 (" + m.P2.X + ", " + m.P2.Y + ")";
			Label time = new Label();
			time.SetBounds(10, 52, 120, 20);
			time.Text = pForm.LC.get_massage("移動時間（分）");
			minutes = new NumericUpDown();
			minutes.SetBounds(140, 50, 80, 20);
			// Minimum stays at the default of 0, so an Interval outside 0 to 100000 makes the
			// Value assignment below throw.
			minutes.Maximum = 100000;
			minutes.Value = m.Interval;
			minutes.Enabled = edit;
			minutes.Name = "minutes";
			Button ok = new Button();
			ok.SetBounds(100, 84, 80, 26);
			ok.Text = "OK";
			ok.Name = "ok";
			// The button also carries DialogResult.OK, so a ShowDialog caller gets OK after the
			// click handler closes the form.
			ok.DialogResult = DialogResult.OK;
			ok.Click += new EventHandler(ok_Click);
			this.Controls.AddRange(new Control[] { text, time, minutes, ok });
			this.AcceptButton = ok;
			this.ClientSize = new Size(280, 120);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = pForm.LC.get_massage(edit ? "移動時間設定" : "設定値の参照");
		}

		private void ok_Click(object sender, EventArgs e)
		{
			// Enabled only in edit mode, so merely viewing never writes back.
			if (minutes.Enabled)
			{
				pForm.video.mtcf.Interval = (int)minutes.Value;
				// calculate runs after Interval is set, so its results use the new value.
				pForm.video.mtcf.calculate();
			}
			this.Close();
		}
	}
}
