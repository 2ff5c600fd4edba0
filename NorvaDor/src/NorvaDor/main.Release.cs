/*
 * Runs an exposure sequence on a background thread. Each frame is shot through a release add-in or
 * the controller's shutter line; between frames the lock point is dithered, and the worker waits
 * the interval and then for guiding to settle. ReleaseSequence is the state shared with the UI:
 * button clicks set Stop and Pause, and the worker polls them. Sequence values are loaded into the
 * controls once and written back to S.current on every change.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace NorvaDor
{
	/// <summary>
	/// レリーズ・シーケンス：Pause の間は次の露出を待つ
	/// </summary>
	public class ReleaseSequence
	{
		public bool Pause = false;
		public bool Stop = false;
		/// <summary>
		/// done counts completed exposures for the final message.
		/// </summary>
		public int done = 0;
	}

	/// <summary>
	/// メイン・ウインドウ：レリーズ・シーケンス
	/// </summary>
	public partial class main
	{
		public ReleaseSequence REL = new ReleaseSequence();
		public Thread releaseThread;
		/// <summary>
		/// One static generator serves every dither offset.
		/// </summary>
		private static Random dither = new Random();

		/// <summary>
		/// シーケンスの数値とレリーズ・アドインの一覧を設定から出す
		/// </summary>
		private void load_release()
		{
			// Stored values are clamped into each control's Minimum..Maximum, because setting
			// Value outside that range throws.
			RELcount.Value = Math.Max(RELcount.Minimum, Math.Min(RELcount.Maximum, S.current.RELcount));
			RELexposure.Value = Math.Max(RELexposure.Minimum, Math.Min(RELexposure.Maximum, S.current.RELexposure));
			RELinterval.Value = Math.Max(RELinterval.Minimum, Math.Min(RELinterval.Maximum, S.current.RELinterval));
			RELaddin.Items.Add(LC.get_massage("シャッター線"));
			if (Directory.Exists(Setting.addin_path()))
				foreach (string dll in b_SGR.sreach_DLLs.get_list(Setting.addin_path(), "IRelease"))
					RELaddin.Items.Add(dll);
			// Index 0 is the shutter-line entry. A stored name that is missing (-1) falls back to
			// it.
			int i = RELaddin.Items.IndexOf(S.current.RELaddin);
			RELaddin.SelectedIndex = i > 0 ? i : 0;
			// Handlers are attached after the values are set, so loading does not save back at
			// once.
			EventHandler changed = new EventHandler(delegate { save_release(); });
			RELcount.ValueChanged += changed;
			RELexposure.ValueChanged += changed;
			RELinterval.ValueChanged += changed;
			RELaddin.SelectedIndexChanged += changed;
		}

		private void save_release()
		{
			S.current.RELcount = (int)RELcount.Value;
			S.current.RELexposure = (int)RELexposure.Value;
			S.current.RELinterval = (int)RELinterval.Value;
			// The shutter line is stored as an empty string, which release_worker reads as no
			// add-in.
			S.current.RELaddin = RELaddin.SelectedIndex > 0 ? (string)RELaddin.SelectedItem : "";
		}

		private void refresh_release()
		{
			// This runs on every status tick, so the buttons follow the worker within one tick.
			bool running = releaseThread != null && releaseThread.IsAlive;
			release.BackColor = running ? Color.DarkRed : SystemColors.Control;
			pause.Enabled = running;
			pause.Text = LC.get_massage(REL.Pause ? "再開" : "一時停止");
			RELcount.Enabled = RELexposure.Enabled = RELinterval.Enabled = RELaddin.Enabled = !running;
		}

		/// <summary>
		/// シーケンスの開始（動いていれば中止）
		/// </summary>
		public void release_Click(object sender, EventArgs e)
		{
			// While running, a click only requests a stop, and the worker ends at its next check.
			if (releaseThread != null && releaseThread.IsAlive)
			{
				REL.Stop = true;
				return;
			}
			// A fresh instance clears Pause, Stop and done left over from the last run.
			REL = new ReleaseSequence();
			releaseThread = new Thread(new ThreadStart(release_worker));
			releaseThread.IsBackground = true;
			releaseThread.Start();
		}

		public void pause_Click(object sender, EventArgs e)
		{
			REL.Pause = !REL.Pause;
		}

		private void release_message(string text)
		{
			SetText("labelRelease", text);
		}

		private void release_worker()
		{
			// The local copy keeps this run on the sequence it started with, even after REL is
			// replaced.
			ReleaseSequence rel = REL;
			Settings set = S.current;
			b_SGR.actualrelease addin = null;
			if (set.RELaddin != "")
			{
				addin = new b_SGR.actualrelease("b-SGR");
				addin.path = Path.Combine(Setting.addin_path(), set.RELaddin);
				addin.connect = true;
				// connect is read back after being set; false ends the run before any exposure.
				if (!addin.connect)
				{
					release_message(Language.get_string("対象ソフトに接続出来ません。"));
					return;
				}
			}
			try
			{
				// n counts from 1, and the move, interval and settle are skipped after the last
				// frame. For example, RELcount 3 gives exposures 1, 2 and 3 with two pauses
				// between them.
				for (int n = 1; n <= set.RELcount && !rel.Stop; n++)
				{
					while (rel.Pause && !rel.Stop) Thread.Sleep(100);
					// A stop during a pause ends the loop without exposing.
					if (rel.Stop) break;
					release_message(Language.get_string("レリーズ") + " " + n + "/" + set.RELcount);
					// A failed exposure ends the sequence, and finally still disposes the add-in.
					if (!expose(addin, set.RELexposure, rel))
					{
						release_message(Language.get_string("対象ソフトで異常が発生しました。"));
						return;
					}
					rel.done = n;
					if (n < set.RELcount)
					{
						move_lockpoint();
						wait(set.RELinterval * 1000, rel);
						settle(rel);
					}
				}
				release_message(Language.get_string("レリーズ") + " " + rel.done + "/" + set.RELcount);
			}
			finally
			{
				if (addin != null) addin.dispose();
			}
		}

		/// <summary>
		/// １回の露出：アドインか、制御装置のシャッター線で
		/// </summary>
		private bool expose(b_SGR.actualrelease addin, int sec, ReleaseSequence rel)
		{
			// An add-in times the exposure itself. Otherwise the shutter line is held on for sec
			// seconds, and the result is whether switching it off succeeded.
			if (addin != null) return addin.release(sec);
			if (!ctrl.send("RELEASE ON", 0)) return false;
			wait(sec * 1000, rel);
			return ctrl.send("RELEASE OFF", 0);
		}

		private static void wait(int ms, ReleaseSequence rel)
		{
			// Comparing the difference with zero keeps the timeout right when TickCount wraps.
			// Stop cuts the wait short within about 50 ms.
			for (int end = Environment.TickCount + ms; end - Environment.TickCount > 0 && !rel.Stop; ) Thread.Sleep(50);
		}

		/// <summary>
		/// ディザ：ロックオン中（メトカーフ追尾中は除く）、ロック点を ditherdiameter の円の中で動かす
		/// </summary>
		private void move_lockpoint()
		{
			double d = S.current.ditherdiameter;
			// No dither when the diameter is zero or less, when lock-on is off, or while Metcalfe
			// is guiding.
			if (d <= 0 || !(lockon || lockon_wait) || video.mtcf.metcalfemode == (int)metcalfe_data.mode.guide) return;
			// The square root of a uniform value spreads points evenly over the disc. For example,
			// diameter 4 and NextDouble 0.25 give r = 2 × 0.5 / video.scale = 1 / video.scale.
			double r = d / 2 * Math.Sqrt(dither.NextDouble()) / video.scale;
			double a = 2 * Math.PI * dither.NextDouble();
			CenterPoint = new point(CapturedPicBox.Width / 2 + r * Math.Cos(a), CapturedPicBox.Height / 2 + r * Math.Sin(a));
		}

		/// <summary>
		/// ガイドが落ち着くまで待つ（星がロック点の閾値内に入るまで、最長 60 秒）
		/// </summary>
		private void settle(ReleaseSequence rel)
		{
			// Ends early when lock-on stops or Stop is set. While lock-on is still waiting the
			// star is not tested, so only the 60 s limit ends the loop.
			for (int end = Environment.TickCount + 60000; end - Environment.TickCount > 0 && !rel.Stop && (lockon || lockon_wait); )
			{
				position p = video.P.getaverage(S, 1, 0);
				if (lockon && p.p.x >= 0 && ctrl.near_check(CenterPoint, p.p)) break;
				Thread.Sleep(200);
			}
		}
	}
}
