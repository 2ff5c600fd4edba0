/*
 * Reads three camera registers through the control device and shows them in a small tool window.
 * The constructor builds a name label and a value label for each register, plus a read button.
 * Both the button and the form's Load event call read_all, which starts one background worker. The
 * worker sends one CUSTOM command per register index and, only if every reply checks out, stores
 * the results and posts the label updates to the UI thread.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using NorvaDor;

namespace Mintron53S85
{
	/// <summary>
	/// カメラ設定ツール：制御装置の CUSTOM コマンドでカメラのレジスタを読んで表示する
	/// （0: センスアップ倍率（2 の何乗）、1: ゲイン、2: シャッター）
	/// </summary>
	public class MTVS85 : Form
	{
		private const byte CUSTOM = 0x71;
		private static readonly string[] names = { "センスアップ", "ゲイン", "シャッター" };

		private main pForm;
		private Label[] values = new Label[names.Length];
		private Thread reader;

		/// <summary>読み終わったら真</summary>
		public bool Already_got = false;
		/// <summary>カメラのフレーム倍率（センスアップ）</summary>
		public int multiplier = -1;

		public MTVS85(main pForm)
		{
			this.pForm = pForm;
			for (int i = 0; i < names.Length; i++)
			{
				Label name = new Label();
				name.SetBounds(10, 12 + i * 24, 100, 20);
				name.Text = pForm.LC.get_massage(names[i]);
				values[i] = new Label();
				values[i].SetBounds(110, 12 + i * 24, 80, 20);
				values[i].Name = "value" + i;
				values[i].Text = "-";
				this.Controls.Add(name);
				this.Controls.Add(values[i]);
			}
			Button read = new Button();
			read.SetBounds(60, 12 + names.Length * 24, 80, 26);
			read.Text = pForm.LC.get_massage("読込");
			read.Click += new EventHandler(delegate { read_all(); });
			this.Controls.Add(read);
			this.ClientSize = new Size(200, 48 + names.Length * 24);
			this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
			this.Text = pForm.LC.get_massage("MTV設定ツール");
			this.ShowInTaskbar = false;
			this.Load += new EventHandler(delegate { read_all(); });
		}

		/// <summary>
		/// すべてのレジスタを読む（別スレッドで。読み終わると Already_got）
		/// </summary>
		public void read_all()
		{
			// A read already in progress makes this call a no-op, so repeated clicks never start a
			// second worker.
			if (reader != null && reader.IsAlive) return;
			Already_got = false;
			reader = new Thread(new ThreadStart(read_worker));
			reader.IsBackground = true;
			reader.Start();
		}

		private void read_worker()
		{
			int[] got = new int[names.Length];
			for (byte r = 0; r < names.Length; r++)
			{
				COM_buffer reply = pForm.send_command(new COM_buffer(CUSTOM, new byte[] { r }, r));
				// Any reply that is not REG, is shorter than two bytes, or echoes another index
				// ends the read with Already_got still false and the labels unchanged.
				if (reply.control != (byte)NUMERICS.CONTROL.REG || reply.buffer.Length < 2 || reply.buffer[0] != r) return;
				got[r] = reply.buffer[1];
			}
			// Register 0 holds an exponent: a value of 3 gives 1 << 3 = 8, shown as "x8".
			multiplier = 1 << got[0];
			Already_got = true;
			// BeginInvoke needs a window handle, so if the form was never shown the results stay
			// in the fields only.
			if (!IsHandleCreated) return;
			BeginInvoke(new Action(delegate
			{
				values[0].Text = "x" + multiplier;
				values[1].Text = got[1].ToString();
				values[2].Text = got[2].ToString();
			}));
		}
	}
}
