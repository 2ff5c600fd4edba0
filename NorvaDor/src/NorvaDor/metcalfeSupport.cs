/*
 * Moves a target point in a straight line from P1 to P2 over Interval minutes and reports where it
 * should be now. metcalfe_data holds the endpoints, interval and mode. metcalfe wraps it,
 * calculate turns the endpoints into a per-millisecond velocity, and getWhereNow adds velocity
 * times the time elapsed since starttime to startpoint, so callers set both before positions mean
 * anything. Toggling metcalfe_rev makes the next getWhereNow swap P1 and P2, re-base the start at
 * the current point and time, and zero the velocity. The call after that recomputes the velocity
 * in the reversed direction.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace NorvaDor
{
	// ************************************************
	// *  metcalfe 追尾描画クラス          2007/03/15  *
	// ************************************************
	/// <summary>
	/// metcalfe regist data class
	/// </summary>
	public class metcalfe_data
	{
		public Point P1 = new Point(0, 0);
		public Point P2 = new Point(0, 0);
		public int Interval = 0;
		/// <summary>
		/// Holds a mode enum value as an int.
		/// </summary>
		public int Mode;
		public enum mode
		{
			none = 0,
			setup = 1,	// 始点を仮設定
			ready = 2,	// 追尾待ち
			guide = 3,	// 追尾中
		};

		/// <summary>
		/// constructor
		/// </summary>
		public metcalfe_data()
		{
			P1.X = 0; P1.Y = 0;
			P2.X = 0; P2.Y = 0;
			Interval = 0;
			Mode = 0;
		}
		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="p1"></param>
		/// <param name="p2"></param>
		/// <param name="interval"></param>
		/// <param name="mode"></param>
		public metcalfe_data(Point p1, Point p2, int interval, int mode)
		{
			P1 = p1;
			P2 = p2;
			Interval = interval;
			Mode = mode;
		}
	} // end class


	/// <summary>
	/// metcalfe
	/// </summary>
	public class metcalfe
	{
		public metcalfe_data met;

		private double dx;
		private double dy;
		private Point StartPoint;
		private DateTime StartTime;

		public bool metcalfe_rev = false;	// 追尾開始点から２点間を交互に往復
		private bool old_rev = false;

		/// <summary>
		/// constractor
		/// </summary>
		public metcalfe()
		{
			met = new metcalfe_data();
			dx = dy = 0;
			StartPoint = new Point(0, 0);
			StartTime = DateTime.MinValue;
		}
		#region accessors
		public Point P1
		{
			set { met.P1 = value; }
			get { return met.P1; }
		}
		public Point P2
		{
			set { met.P2 = value; }
			get { return met.P2; }
		}
		public int Interval
		{
			set { met.Interval = value; }
			get { return met.Interval; }
		}
		public Point startpoint
		{
			set { StartPoint = value; }
			get { return StartPoint; }
		}
		public DateTime starttime
		{
			set { StartTime = value; }
			get { return StartTime; }
		}
		/// <summary>
		/// metcalfe mode
		/// </summary>
		public int metcalfemode
		{
			set
			{
				// Every branch stores value, so any int is accepted whatever Interval or StartTime
				// are.
				if (value == 2 && met.Interval > 0)
				{
					met.Mode = value;
					return;
				}
				if (value == 3 && met.Mode == 2 && StartTime != DateTime.MinValue)
				{
					met.Mode = value;
					return;
				}
				met.Mode = value;
			}
			get
			{
				return met.Mode;
			}
		}
		#endregion

		#region methods

		/// <summary>
		/// calculate metcalfe's base point 
		/// </summary>
		public void calculate()
		{
			if (met.Interval > 0)
			{
				// Pixels per millisecond, e.g. P1 (0,0), P2 (120,60), Interval 2 gives 120/120000
				// = 0.001 for dx and 0.0005 for dy.
				dx = (double)(met.P2.X - met.P1.X) / (met.Interval * 60 * 1000);
				dy = (double)(met.P2.Y - met.P1.Y) / (met.Interval * 60 * 1000);
			}
			else
			{
				dx = 0;
				dy = 0;
			}
		}

		/// <summary>
		/// current metcalfe point
		/// </summary>
		/// <returns>現在位置</returns>
		public Point getWhereNow()
		{
			Point metpoint = new Point(0, 0);

			// old_rev records the last metcalfe_rev handled, so each toggle causes exactly one
			// reversal.
			if (old_rev == metcalfe_rev)
			{	// 経過時間による現在の位置の算出
				// Velocity is computed lazily; with P1 equal to P2 it stays zero and is recomputed
				// on each call.
				if (met.Interval > 0 && dx == 0 && dy == 0)
					calculate();
				// Without a start time or with zero velocity the result is (0,0).
				if (StartTime != DateTime.MinValue && (dx != 0 || dy != 0))
				{
					TimeSpan ts = DateTime.Now - StartTime;
					int ms = (int)ts.TotalMilliseconds;
					metpoint.X = StartPoint.X + (int)(dx * ms);
					metpoint.Y = StartPoint.Y + (int)(dy * ms);
				}
			}
			else
			{	// 追尾直線端点間を往復する...現在値から小間隔の往復が出来ないと問題。
				if (StartTime != DateTime.MinValue)
				{
					if (dx != 0 || dy != 0)
					{
						// まず、現在位置を開始点と見なす
						DateTime sx = DateTime.Now;
						TimeSpan ss = sx - StartTime;
						int mm = (int)ss.TotalMilliseconds;

						// Moves the start to the current point, e.g. dx 0.001 after 30000 ms adds
						// 30 to X.
						StartPoint.X += (int)(dx * mm);
						StartPoint.Y += (int)(dy * mm);

						// 往復
						metpoint = met.P1;
						met.P1 = met.P2;
						met.P2 = metpoint;

						metpoint = new Point(StartPoint.X, StartPoint.Y);

						// 開始時間を設定
						StartTime = sx;
						// Zeroed so the next call recomputes the velocity from the swapped
						// endpoints.
						dx = 0;
						dy = 0;
					}
				}
				// The toggle is consumed even when no start time is set, so then no swap happens.
				old_rev = metcalfe_rev;
			}
			return metpoint;
		}
		#endregion
	} // end class

}
