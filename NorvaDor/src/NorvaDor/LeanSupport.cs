using System;
using System.Xml.Serialization;

/************************************************************
	Start              2006/04/26
	compile            2007/02/05
	
**********************************************************/
namespace NorvaDor
{
	// ************************************************
	// *   book               2007/02/20
	// ************************************************
	/// <summary>
	/// 二軸クラス
	/// </summary>
	public class book
	{
		public int    direction;        // 方向 各方向ビットで
		public int    actualdirection;  // 実際に出力されている方向
		public Position P; // 位置記録クラス

		public double Xspeed;
		public double Yspeed;

		public double backlash = 0; // バックラッシュ量
		public bool backlashEnd;

		public double Xfreerun;
		public double Yfreerun;

		public double Vfactor = 1.0;
		public double scale;

		public book() // 初期化処理
		{
			direction = 0;
			actualdirection = 0;

			P = new Position(0);
		}
		public book(int ID, int length) // 初期化処理
		{
			direction = ID;
			actualdirection = 0;
			P = new Position(length);
		}
	}

	/// <summary>
	/// 方位測定クラス
	/// </summary>
	public class Lean
	{
		private main pForm;
		private Settings curS;

		public book B;

		public Lean(main pForm, int leanmode, int length)
		{
			this.pForm = pForm;
			this.curS = pForm.S.current;

			B = new book(leanmode, length);
		}
		/// <summary>
		/// clear position data
		/// </summary>
		public void clear()
		{
			B.P = new Position(B.P.length);
		}

		/// <summary>
		/// save position data to a file by XmlSerializer
		/// </summary>
		/// <param name="path"></param>
		public void SaveAsXML(string path)
		{
			if (path == "") return;
			try
			{
				System.IO.File.Delete(path);

				// type of B's data is book
				using (System.IO.Stream s = new System.IO.FileStream(path, System.IO.FileMode.Create))
				{
					XmlSerializer xz = new XmlSerializer(B.GetType()); // type can be obtained as the type of book currently
					xz.Serialize(s, B); // XML formed
					s.Close();
				}
			}
			catch (Exception ee)
			{
				MSGBOX.Show(ee.ToString() , pForm.Text,
					MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_System_error, pForm.my_voice), pForm);
			}
		}

		/// <summary>
		/// 解析
		/// </summary>
		public bool analyze()
		{
			int i1 = 0;
			int ix = 0;
			double[,] vPdeltaP = new double[B.P.length, 4];

			// 必要な量を計算する

			// count valid data
			int j;
			// Samples are used in order until the first one whose time is still DateTime.MinValue,
			// so an unset slot ends the data even when later slots hold values.
			for (j = 0; j < B.P.length; ++j)
			{
				if (B.P.positions[j].t == DateTime.MinValue) break;

				// Column 3 is the elapsed time from the first sample in milliseconds, and the X
				// and Y offsets below take away the free-run drift for that time, so freerun() has
				// to run before this. The drift is kept times scale, so it is divided back to pixels.
				vPdeltaP[j, 3] = (B.P.positions[j].t - B.P.positions[0].t).TotalMilliseconds;
				vPdeltaP[j, 0] = B.P.positions[j].p.x - B.P.positions[0].p.x - B.Xfreerun / B.scale * vPdeltaP[j, 3];
				if (pForm.S.current.ignore_dec) vPdeltaP[j, 1] = 0;
				else vPdeltaP[j, 1] = B.P.positions[j].p.y - B.P.positions[0].p.y - B.Yfreerun / B.scale * vPdeltaP[j, 3];
				vPdeltaP[j, 2] = System.Math.Sqrt(vPdeltaP[j, 0] * vPdeltaP[j, 0] + vPdeltaP[j, 1] * vPdeltaP[j, 1]);

				// Is it run out of a scope ?
				if (B.P.positions[j].p.x <= 0 || B.P.positions[j].p.y <= 0
					|| (pForm.CapturedPicBox.Width - 1) <= B.P.positions[j].p.x || (pForm.CapturedPicBox.Height - 1) <= B.P.positions[j].p.y)
				{
					if (pForm.remote != null && pForm.remote.Remote_Connection)
						pForm.remote.send("UNANALYZABLE");
					else
						MSGBOX.Show(pForm.LC.get_massage("スコープ外に出ました。解析不能です。"), pForm.Text,
						MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, pForm.my_voice), pForm);
					return false;
				}
				++ix;
			}

			// continue with this number from here !!!
			if (ix == 0)
			{
				if (pForm.remote != null && pForm.remote.Remote_Connection)
					pForm.remote.send("UNANALYZABLE");
				else
					MSGBOX.Show(pForm.LC.get_massage("有効なサンプルがありません。"), pForm.Text,
					MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, pForm.my_voice), pForm);
				return false;
			}

			//  serch point where gose up
			double ex = ((vPdeltaP[ix - 1, 0] >= 0) ? 1.0E0 : -1.0E0);
			double ey = ((vPdeltaP[ix - 1, 1] >= 0) ? 1.0E0 : -1.0E0);
			for (i1 = 0; i1 < ix; ++i1)
			{
				// clipPointを越えた場合だけ移動している
				// distENDには本当に入っていないといけない。
				if ((vPdeltaP[i1, 2] > curS.cliplevel)
					&& (vPdeltaP[i1, 0] * ex >= 0 && vPdeltaP[i1, 1] * ey >= 0)
					&& (i1 + 1 < ix && vPdeltaP[i1 + 1, 2] > vPdeltaP[i1, 2]))
					break;

			}

			// clip Pointが制御後に設定されているかも知れない。
			if (i1 == ix)
			{
				if (pForm.remote != null && pForm.remote.Remote_Connection)
					pForm.remote.send("UNANALYZABLE");
				else
					MSGBOX.Show(pForm.LC.get_massage("制御感度が低過ぎます。"), pForm.Text,
					MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, pForm.my_voice), pForm);
				return false;
			}

			// back lash
			double k1 = 0;
			double k2 = 0;
			double k3 = 0;
			double k4 = 0;
			double kA = 0;
			double kD = 0;

			int i2 = 0; // validdata for 最小二乗法

			// count beyond valid data
			for (j = i1; j < ix; ++j)
			{
				k2 += vPdeltaP[j, 3] * vPdeltaP[j, 3];
				k3 += vPdeltaP[j, 2];
				k4 += vPdeltaP[j, 2] * vPdeltaP[j, 3];
				k1 += vPdeltaP[j, 3];
				++i2;
			}

			// continue with this number from here !!!
			if (i2 < curS.leastdata)
			{
				if (pForm.remote != null && pForm.remote.Remote_Connection)
					pForm.remote.send("UNANALYZABLE");
				else
					MSGBOX.Show(pForm.LC.get_massage("有効な測定点が少なすぎます。"), pForm.Text,
					MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, pForm.my_voice), pForm);
				return false;
			}
			// 最小二乗法を実行
			kA = (i2 * k2 - k1 * k1);
			if (kA == 0.0E0)
			{
				if (pForm.remote != null && pForm.remote.Remote_Connection)
					pForm.remote.send("UNANALYZABLE");
				else
					MSGBOX.Show(pForm.LC.get_massage("データが異常です。"), pForm.Text,
					MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, pForm.my_voice), pForm);
				return false;
			}
			kD = (i2 * k4 - k3 * k1);
			kD /= kA;

			kA = (k2 * k3 - k4 * k1) / kA;

			// Backlash is the time at which the fitted line crosses zero distance. For example,
			// with a slope of 0.002 px/ms and an intercept of -1 px it is 500 ms, and a negative
			// result is clamped to 0.
			B.backlash = -kA / kD;
			if (B.backlash < 0) B.backlash = 0;

			// backlashのバックラッシュ量を読み飛ばす

			for (j = 0; j < ix; ++j)
			{
				if (vPdeltaP[j, 3] > B.backlash) break;
			}
			// Two more samples past the backlash time are skipped. If the loop found no sample
			// past it, j is already ix and the check below fails.
			j += 2; // もう少し読み飛ばす
			if (j >= ix)
			{
				if (pForm.remote != null && pForm.remote.Remote_Connection)
					pForm.remote.send("UNANALYZABLE");
				else
					MSGBOX.Show(pForm.LC.get_massage("有効な測定点が少なすぎます。"), pForm.Text,
					MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, pForm.my_voice), pForm);
				return false;
			}

			k1 = 0;
			k2 = 0;

			i2 = 0; // 平均を求める
			for (; j < ix; ++j)
			{
				// The speed is the offset with the drift added back, divided by the time after
				// backlash. For example, 6 px at 1500 ms with a backlash of 500 ms gives 0.006
				// px/ms.
				k1 += ((vPdeltaP[j, 0] + B.Xfreerun / B.scale * vPdeltaP[j, 3]) / (vPdeltaP[j, 3] - B.backlash));
				if (!pForm.S.current.ignore_dec)
					k2 += ((vPdeltaP[j, 1] + B.Yfreerun / B.scale * vPdeltaP[j, 3]) / (vPdeltaP[j, 3] - B.backlash));
				++i2;
			}
			// ☆平均計算
			if (i2 < curS.leastdata)
			{
				if (pForm.remote != null && pForm.remote.Remote_Connection)
					pForm.remote.send("UNANALYZABLE");
				else
					MSGBOX.Show(pForm.LC.get_massage("有効な測定点が少なすぎます。"), pForm.Text,
					MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, pForm.my_voice), pForm);
				return false;
			}
			B.Xspeed = k1 / i2;
			B.Yspeed = k2 / i2;

			// Both speeds are stored multiplied by scale, so they are in scaled units per
			// millisecond and not in pixels.
			B.Xspeed *= B.scale;
			B.Yspeed *= B.scale;

			return true;
		} // method analyze

		/// <summary>
		/// freerun()
		/// return false is fatal error
		/// Calculates the X, Y free-run speed from the recorded positions.
		/// When free-run is not used, the speed is set to zero.
		/// </summary>
		public bool freerun()
		{
			if (curS.useFreerun)
			{
				int i1 = 0;
				int ix = 0;
				double[,] vPdeltaP = new double[B.P.length, 3];

				double k1 = 0, k2 = 0;

				// count valid data
				int j;
				for (j = 0; j < B.P.length; ++j)
				{
					if (B.P.positions[j].t == DateTime.MinValue) break;

					vPdeltaP[j, 0] = B.P.positions[j].p.x - B.P.positions[0].p.x;
					if (pForm.S.current.ignore_dec) vPdeltaP[j, 1] = 0;
					else vPdeltaP[j, 1] = B.P.positions[j].p.y - B.P.positions[0].p.y;
					vPdeltaP[j, 2] = (B.P.positions[j].t - B.P.positions[0].t).TotalMilliseconds;

					// Is it run out of a scope ?
					if (B.P.positions[j].p.x <= 0 || B.P.positions[j].p.y <= 0
						|| (pForm.CapturedPicBox.Width - 1) <= B.P.positions[j].p.x || (pForm.CapturedPicBox.Height - 1) <= B.P.positions[j].p.y)
					{
						if (pForm.remote != null && pForm.remote.Remote_Connection)
							pForm.remote.send("UNANALYZABLE");
						else
							MSGBOX.Show(pForm.LC.get_massage("スコープ外に出ました。解析不能です。"), pForm.Text,
							MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, pForm.my_voice), pForm);
						return false;
					}
					++ix;
				}

				// ix counts every sample, including the first one, but the average below uses only
				// ix-1 of them, so leastdata is compared one higher than the number actually
				// averaged.
				if (ix < curS.leastdata)	// not enough data for freerun
				{
					if (pForm.remote != null && pForm.remote.Remote_Connection)
						pForm.remote.send("UNANALYZABLE");
					else
						MSGBOX.Show(pForm.LC.get_massage("有効な測定点が少なすぎます。"), pForm.Text,
						MSGBOX.voice_and_sound(MSGBOX.BeepType.MB_OK, pForm.my_voice), pForm);
					return false;
				}

				// The loop starts at 1 because sample 0 has zero elapsed time and would divide by
				// zero. The result is the mean slope from the first sample, for example 3 px after
				// 1000 ms gives 0.003 px/ms.
				for (j = 1; j < ix; ++j)
				{
					k1 += vPdeltaP[j, 0] / vPdeltaP[j, 2];
					if (!pForm.S.current.ignore_dec)
						k2 += vPdeltaP[j, 1] / vPdeltaP[j, 2];
					++i1;
				}

				// If ix is 1, i1 stays 0 and this becomes 0/0 (NaN). Only the leastdata check
				// above prevents that.
				B.Xfreerun = k1 / i1;
				B.Yfreerun = k2 / i1;
				B.Xfreerun *= B.scale;
				B.Yfreerun *= B.scale;
			}
			else
			{
				B.Xfreerun = 0;
				B.Yfreerun = 0;
			}
			return true;
		} // method freerun


	} // end class
}
