/*
 * Defines the saved settings and loads and saves them with XmlSerializer in NorvaDor.xml, in a
 * NorvaDor folder under the user's documents. Setting reads the file once when constructed and
 * falls back to the field defaults of Settings if the file is missing or cannot be parsed. save
 * overwrites the whole file with current. The nested rates and metcalfe_data objects are written
 * inside the same XML document. rates also has a copy constructor that clones its arrays, so a
 * copy shares no array with its source.
 */
using System;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;

namespace NorvaDor
{
	/// <summary>
	/// 設定値（XML で保存）
	/// </summary>
	public class Settings
	{
		// 制御装置
		public int IOtype = (int)GenericPort.Which.HID;
		public string COMport = "";
		public int TS_ST_mode = 0;
		public double ASCOM_RA_rate = 0.5;
		public double ASCOM_DEC_rate = 0.5;

		// 画像
		public string VIDEOname = "";
		public string vMediaSubType = "RGB24";
		public int vFrameRate = 30;
		public int vWidth = 640;
		public int vHeight = 480;
		public int CuptureInterval = 200;	// ms
		public Point Location_video = new Point(460, 0);
		public double ScopeSize = 0.25;
		public int ScopeX = 320;
		public int ScopeY = 240;
		public bool darkpoint = false;
		public double brightlevel = 0.5;
		public double darklevel = 0.5;
		public double sensitization = 1.0;
		public bool UseBellcurve = true;
		public double Bellcurvewidth = 20;	// %
		public string DarkImage = "";
		public string DefDarkImage = "dark.bmp";
		public int masksize = 0;
		public bool omit_bigstar = false;
		public double starsize = 0.5;

		// 学習と制御
		public int AverageSpan = 1;		// sec
		public double ControlPeriod = 2.0;	// sec
		public int leanningCount = 20;
		public int leastdata = 4;
		public double cliplevel = 2.0;
		public int LineWidth = 10;
		public bool useFreerun = true;
		public bool ignore_dec = false;
		public int OKcount = 3;
		public int avg_retry_limit = 10;
		public double Contrast_rate = 0.3;
		public int Xthreshold = 1;
		public int Ythreshold = 1;
		public double Xdotthreshold = 1.0;
		public double Ydotthreshold = 1.0;
		public double Xstaticrate = 1.0;
		public double Ystaticrate = 1.0;
		public double Xdynamicrate = 0.2;
		public double Ydynamicrate = 0.2;
		public double estimaterate = 2.0;
		public double BLreductrate = 1.0;
		public double BLtolerance = 10;
		public int DRtolerance = 2;
		public bool cur_tel_EAST = false;
		public rates myrates = new rates();
		public metcalfe_data MTCF = new metcalfe_data();
		public int ditherdiameter = 0;

		// レリーズ・シーケンス
		public int RELcount = 1;
		public int RELexposure = 1;		// sec
		public int RELinterval = 0;		// sec
		public string RELaddin = "";	// アドインのファイル名（空ならシャッター線）

		// リモート
		public int listenport = 50000;
		public string clientaddress = "";

		// 警告の声（SAPI の音声の名前。空なら音）
		public string my_voice = "";
	}

	/// <summary>
	/// 保存したキャリブレーション
	/// </summary>
	public class rates
	{
		/// <summary>
		/// Holds four speeds per axis and two backlash values; array lengths come from these
		/// initialisers unless a loaded file supplies others.
		/// </summary>
		public double[] Xspeed = new double[4];
		public double[] Yspeed = new double[4];
		public double[] backlash = new double[2];
		public double Xfreerun;
		public double Yfreerun;
		public double scale;
		public double scopeRange;
		public double CALDEC;
		public bool tel_EAST;

		public rates()
		{
		}

		/// <summary>
		/// r and its three arrays must be non-null, since Clone is called on each array.
		/// </summary>
		public rates(rates r)
		{
			Xspeed = (double[])r.Xspeed.Clone();
			Yspeed = (double[])r.Yspeed.Clone();
			backlash = (double[])r.backlash.Clone();
			Xfreerun = r.Xfreerun;
			Yfreerun = r.Yfreerun;
			scale = r.scale;
			scopeRange = r.scopeRange;
			CALDEC = r.CALDEC;
			tel_EAST = r.tel_EAST;
		}
	}

	/// <summary>
	/// 設定の読み書き
	/// </summary>
	public class Setting
	{
		const string file = "NorvaDor.xml";
		public Settings current;
		public bool ControlLog = false;

		public Setting()
		{
			try
			{
				// FileMode.Open throws when the file is absent; the catch below covers that as
				// well as any deserialisation error.
				using (Stream s = new FileStream(xml_path() + file, FileMode.Open))
				{
					current = (Settings)new XmlSerializer(typeof(Settings)).Deserialize(s);
				}
			}
			catch
			{
				// Any failure leaves the defaults in place; the file is not rewritten until save
				// is called.
				current = new Settings();
			}
		}

		public void save()
		{
			// FileMode.Create replaces the contents of any existing file.
			using (Stream s = new FileStream(xml_path() + file, FileMode.Create))
			{
				new XmlSerializer(typeof(Settings)).Serialize(s, current);
			}
		}

		/// <summary>
		/// 利用者の設定フォルダ（末尾に区切り付き、なければ作る）
		/// </summary>
		public static string xml_path()
		{
			// Environment.SpecialFolder.Personal is the user's documents folder.
			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NorvaDor");
			// CreateDirectory does nothing if the folder already exists, so calling this on every
			// access costs only a check.
			Directory.CreateDirectory(path);
			// The trailing separator lets callers append a file name directly, as with
			// "NorvaDor.xml" and "NorvaDor.lock".
			return path + Path.DirectorySeparatorChar;
		}

		/// <summary>
		/// アドインのフォルダ：実行ファイルの隣の addins
		/// </summary>
		public static string addin_path()
		{
			// Resolved from the application base directory, not the current working directory.
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "addins");
		}
	}
}
