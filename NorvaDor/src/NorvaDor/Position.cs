/*
 * Keeps a fixed-size, time-ordered buffer of guide star samples and derives either the latest
 * sample or a filtered mean from it. add, getnew and getaverage all take the same lock, so one
 * thread can add while others read. A missing star is marked by the point (-1,-1) with brightness
 * 0. That marker is what getnew and getaverage return when there is nothing to report.
 */
using System;

namespace NorvaDor
{
	/// <summary>
	/// 画像上の点（スコープ画像の座標）
	/// </summary>
	public struct point
	{
		public double x;
		public double y;

		public point(double x, double y)
		{
			this.x = x;
			this.y = y;
		}
	}

	/// <summary>
	/// ガイド星の位置記録：時刻、重心、明るさ。星がないとき p は (-1,-1)、dB は 0。
	/// </summary>
	public struct position
	{
		public DateTime t;
		public point p;
		public double dB;

		public position(DateTime t, point p, double dB)
		{
			this.t = t;
			this.p = p;
			this.dB = dB;
		}
	}

	/// <summary>
	/// 位置記録クラス：最新 length 個を時刻順に持つ（positions[0] が最も古い）
	/// </summary>
	public class Position
	{
		public int length;
		public int count;
		public position[] positions;
		private object gate = new object();

		public Position()
		{
			positions = new position[0];
		}

		public Position(int length)
		{
			this.length = length;
			positions = new position[length];
		}

		public void add(position o)
		{
			// With length 0, as from the parameterless constructor, samples are discarded and
			// positions stays empty.
			if (length <= 0) return;
			lock (gate)
			{
				if (count == length)
				{
					// When full, every entry shifts left one slot, dropping positions[0], the
					// oldest.
					Array.Copy(positions, 1, positions, 0, length - 1);
					count--;
				}
				positions[count++] = o;
			}
		}

		/// <summary>
		/// 最新の記録（まだなければ星なし）
		/// </summary>
		public position getnew()
		{
			lock (gate)
			{
				if (count == 0) return new position(DateTime.MinValue, new point(-1, -1), 0);
				return positions[count - 1];
			}
		}

		/// <summary>
		/// 最新 length/rate 個の平均。星のない記録と outs より暗い記録は除く。
		/// 使える記録がなければ p は (-1,-1)。t は最新の記録の時刻。
		/// </summary>
		public position getaverage(Setting S, double rate, double outs)
		{
			lock (gate)
			{
				// Sets the window size: length 50 with rate 5 averages the newest 10 samples;
				// rates below 1 count as 1, and n is at least 1.
				int n = (int)(length / (rate < 1 ? 1 : rate));
				if (n < 1) n = 1;
				double x = 0, y = 0, dB = 0;
				int used = 0;
				for (int i = count - 1; i >= 0 && i >= count - n; i--)
				{
					position o = positions[i];
					// Negative coordinates mark a missing star, and samples dimmer than outs are
					// skipped too.
					if (o.p.x < 0 || o.p.y < 0 || o.dB < outs) continue;
					x += o.p.x;
					y += o.p.y;
					dB += o.dB;
					used++;
				}
				// The time comes from the newest record even if that record was skipped above.
				DateTime t = count > 0 ? positions[count - 1].t : DateTime.MinValue;
				if (used == 0) return new position(t, new point(-1, -1), 0);
				return new position(t, new point(x / used, y / used), dB / used);
			}
		}
	}
}
