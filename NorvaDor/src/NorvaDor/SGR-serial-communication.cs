/*
 * Runs a serial command link and an ASCOM guiding path. Scommand's table maps each command byte to
 * its request text, its first reply pattern and an optional second reply. COMcomminucator.send
 * registers a pending entry in COM_recieve's table, writes the request and waits on one or two
 * events. data_alival matches incoming CR-terminated frames against pending entries oldest first
 * and signals the waiter. A background thread times out stale entries. ASCOMcomminucator turns a
 * control byte into a pulse or axis move on its own worker thread.
 */
using System;
using System.Collections;
using System.Threading;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;

namespace NorvaDor
{
	public class Scommand
	{
		public Scommand()
		{
		}
		
		/// <summary>
		/// Rows hold [0] the request, [1] the first reply, [2] the second reply (empty when there
		/// is none), and [3] the command byte written as "0x" plus two hex digits. In a reply
		/// pattern, '*' matches anything from that position on.
		/// </summary>
		static private string[,] cmd_rsp;

		/// <summary>
		/// Linear scan that parses column 3 from index 2, so "0x71" gives 0x71. It returns a new
		/// array holding the first matching row, or an empty array when no row matches; callers
		/// test Length == 0.
		/// </summary>
		static public string[] get_cmd(byte command)
		{
			string[] s = new string[0];
			int ix;
			int num = cmd_rsp.GetLength(0);
			for(ix=0; ix<num; ++ix)
			{
				if(Byte.Parse(cmd_rsp[ix, 3].Substring(2, 2), System.Globalization.NumberStyles.HexNumber) == command)
				{
					s = new string[4];
					int ip;
					for(ip=0; ip<4; ++ip)
					{
						s[ip] = cmd_rsp[ix, ip];
					}
					break;
				}
			}
			return s;
		}

		/// <summary>
		/// True only when the matching row's second-reply column is non-empty, e.g. 0x00, whose
		/// reply "iok" is followed by "v**". An unknown byte gives false.
		/// </summary>
		static public bool has_2nd_rsp(byte command)
		{
			int ix;
			int num = cmd_rsp.GetLength(0);
			for(ix=0; ix<num; ++ix)
			{
				if(Byte.Parse(cmd_rsp[ix, 3].Substring(2, 2), System.Globalization.NumberStyles.HexNumber) == command)
				{
					return cmd_rsp[ix, 2] != "";
				}
			}
			return false;
		}

		static Scommand() 
		{
			cmd_rsp = new string[,]
				{
					{"ini", "iok", "v**", "0x00"},
					{"lck", "lck", "", "0x01"},
					{"ulk", "ulk", "", "0x02"},
					{"c**", "c**", "", "0x71"},
					{"bye", "bye", "", "0x04"},
					{"vsn", "v**", "", "0x05"},
					{"tmp", "t**", "", "0x06"},
					{"w**", "w**", "wen", "0x20"},
					{"won", "won", "", "0x21"},
					{"wof", "wof", "", "0x22"},
					{"e**", "e**", "een", "0x10"},
					{"eon", "eon", "", "0x11"},
					{"eof", "eof", "", "0x12"},
					{"n**", "n**", "nen", "0x40"},
					{"non", "non", "", "0x41"},
					{"nof", "nof", "", "0x42"},
					{"s**", "s**", "sen", "0x30"},
					{"son", "son", "", "0x31"},
					{"sof", "sof", "", "0x32"},
					{"***", "aon", "aof", "0x50"},
					{"aon", "aon", "", "0x51"},
					{"aof", "aof", "", "0x52"},
					{"***", "ron", "rof", "0x60"},
					{"ron", "ron", "", "0x61"},
					{"rof", "rof", "", "0x62"}
				};
		}
	}

	//待ち行列管理クラス
	public class Swaittinglist
	{
		//待ち行列コレクション
		System.Collections.Hashtable waittinglist;

		//コンストラクタ
		public Swaittinglist()
		{
			//待ち行列初期化
			waittinglist = new System.Collections.Hashtable();
		}

		//デストラクター
		~Swaittinglist()
		{
			//待ち行列コレクション消去
			waittinglist.Clear();
		}

		//システムTickの取得
		public int get_Tick
		{
			get
			{
				return Environment.TickCount;
			}
		}
		
		//要素数を取得
		public int count
		{
			get
			{
				return waittinglist.Count;
			}
		}

		/// <summary>
		/// A missing key yields a value whose waiter is null, which data_alival checks before
		/// signalling.
		/// </summary>
		public Swaittinglist_value get_Value(string key)
		{
			if(waittinglist.ContainsKey(key))
			{
				return (Swaittinglist_value) waittinglist[key];
			}
			else
			{
				return new Swaittinglist_value(0, null, 0);
			}
		}

		//メンバーをArrayListで得る
		public ArrayList get_members()
		{
			//インスタンス生成
			ArrayList alist = new ArrayList();

			//ハッシュコレクションをスレッド同期
			lock(waittinglist.SyncRoot){
				//ハッシュの数だけ繰り返し
				foreach(string s1_key in waittinglist.Keys){

					//キーから値要素を取得
					Swaittinglist_value value = (Swaittinglist_value) waittinglist[s1_key];

					//キーから時間要素を取得
					int itick = int.Parse(s1_key.Substring(0, s1_key.Length - 2));

					//要素を作成
					Swaittinglist_member smenber = new Swaittinglist_member(itick, value.command, value.first);

					//リストに要素を追加
					alist.Add(smenber);
				}
			}

			//比較クラスインスタンス生成
			System.Collections.IComparer myc = new comparer_member();

			//要素を比較
			alist.Sort(myc);

			//返して
			return alist;
		}

		//キーを指定して値（キー）を追加
		public bool add(String key, Swaittinglist_value value)
		{
			// Refuses an existing key. send relies on this to bump its tick until the key is
			// unique: if "500020" is taken, it tries "500120".
			try
			{
				//ハッシュコレクションをスレッド同期
				lock(waittinglist.SyncRoot)
				{
					//同じキーは追加不可
					if(waittinglist.ContainsKey(key))
					{
						return false;
					}

					//ハッシュコレクションに追加
					waittinglist.Add(key, value);
				}

				//成功
				return true;
			}
			catch
			{
				//失敗
				return false;
			}
		}

		//キーを指定して値（キー）を追加(既になければ追加、あったら変更）
		public bool ADD(String key, Swaittinglist_value value)
		{
			try
			{
				//ハッシュコレクションをスレッド同期
				lock(waittinglist.SyncRoot)
				{
					//同じキーは上書き
					if(waittinglist.ContainsKey(key))
					{
						waittinglist[key] = value;
					}
					else
					{
						//ハッシュコレクションに追加
						waittinglist.Add(key, value);
					}
				}

				//成功
				return true;
			}
			catch
			{
				//失敗
				return false;
			}
		}

		//キーを指定して値（キー）を削除
		public bool remove(String key, bool forced)
		{
			// When forced, when the command has no second reply, or when the second reply has now
			// come, the entry is dropped. Otherwise it is kept with first cleared and a new 500 ms
			// lifetime, so the second reply can still match. Returns false when the key is absent
			// or the update throws.
			lock(waittinglist.SyncRoot)
			{
				//キーが登録されているか確認
				if(waittinglist.ContainsKey(key))
				{
					//値（Swaittinglist_value構造体）を取得
					Swaittinglist_value value = (Swaittinglist_value) waittinglist[key];
			
					//検索キー
					bool f = Scommand.has_2nd_rsp(value.command);
			
					try
					{
						//２回目を待っている場合
						if((forced) || (!f) || (f && !value.first))
						{
							//ハッシュコレクションから削除
							waittinglist.Remove(key);
						}
						else
						{
							value.first = false;
							value.lifetime = Environment.TickCount + 500;
							// Swaittinglist_value is a struct, so the unboxed copy changed above
							// must be written back, or the table keeps the old values.
							waittinglist[key] = value;
						}

						//成功
						return true;
					}
					catch
					{
						//失敗
						return false;
					}
				}
				else
				{
					return false;
				}
			}
		}
		

		public bool modify(string key, Swaittinglist_value value)
		{
			try
			{
				lock(waittinglist.SyncRoot)
				{
					if(waittinglist.ContainsKey(key))
					{
						waittinglist[key] = value;
						return true;
					}
					else
						return false;
				}
			}
			catch
			{
				//失敗
				return false;
			}
		}

		public bool clear()
		{
			try
			{
				//ハッシュコレクションをスレッド同期
				lock(waittinglist.SyncRoot){

					waittinglist.Clear();
				}

				//成功
				return true;
			}
			catch
			{
				//失敗
				return false;
			}
		}
		
		/// <summary>
		/// Collects expired keys without the lock, then handles each one under it. Testing lifetime
		/// - tick against zero keeps the result right across a TickCount wrap. If the table changes
		/// during the unlocked scan, the enumerator throws and only the keys found so far are
		/// handled; a later pass catches the rest. The returned count includes keys that the
		/// recheck skips.
		/// </summary>
		public int purge(int tick)
		{
			ArrayList expired = new ArrayList();
			
			try
			{
				foreach(string key in waittinglist.Keys)
				{
					if(((Swaittinglist_value)waittinglist[key]).lifetime - tick < 0)
						expired.Add(key);
				}
			}
			catch
			{
				;
			}
			
			int n = expired.Count;
			
			
			for(int ix = 0; ix < n; ++ix)
			{
				string key = (string)expired[ix];
				lock(waittinglist.SyncRoot)
				{
					// A reply may have removed or rearmed the entry since it was gathered.
					if(!waittinglist.ContainsKey(key) || ((Swaittinglist_value)waittinglist[key]).lifetime - tick >= 0)
						continue;
					Swaittinglist_value value = (Swaittinglist_value)waittinglist[key];
					if(value.waiter != null)
					{
						byte b;
						// A timeout on the first reply reports TOUT through event 0. A timeout on
						// the second reply reports 0x83 through event 1, the same index
						// data_alival uses.
						if(value.first)
							b = (byte)NUMERICS.ERRORS.COMERR.TOUT;
						else
							b = 0x83;
						
						value.waiter.set_response = new COM_buffer(b, new byte[0] {});
						value.waiter.unlock(value.first ? 0 : 1);
					}
					// Forced, so an entry awaiting its second reply is removed rather than
					// rearmed. The lock is already held, and Monitor allows re-entry.
					remove(key, true);
				}
			}
			expired.Clear();
			return n;
		}
		
	}


	/// <summary>
	/// Pending request: the waiter to signal, the command byte, whether the first reply is still
	/// awaited, and the TickCount after which purge times it out.
	/// </summary>
	public struct Swaittinglist_value
	{
		public COMcomminucator waiter;
		public byte command;
		public bool first;
		public int lifetime;

		public Swaittinglist_value(byte cmd, COMcomminucator me, int lifetime)
		{
			command = cmd;
			waiter = me;
			first = true;
			this.lifetime = lifetime;
		}
	}


	public struct Swaittinglist_member
	{
		//コマンド送信した環境システムTick
		public int tick;
			
		//命令
		public byte command;

		//一回目の応答か２回目の応答
		public bool first;

		//コンストラクタ
		public Swaittinglist_member(int tick, byte command, bool first)
		{
			this.tick = tick;
			this.command = command;
			this.first = first;
		}
	};


	public class comparer_member : System.Collections.IComparer
	{
		int System.Collections.IComparer.Compare(object x, object y)
		{
			// Both ticks are boxed ints, so the comparer falls back to numeric order. The
			// ascending sort puts the oldest request first.
			return new System.Collections.CaseInsensitiveComparer().Compare(((Swaittinglist_member)x).tick, ((Swaittinglist_member)y).tick);
		}
	}


	/// <summary>
	/// Every constructor copies data into a new array, so later changes to the caller's array do
	/// not reach the buffer.
	/// </summary>
	public struct COM_buffer
	{
		public byte control;
		public byte[] buffer;
		public int interval;
		
		public COM_buffer(byte ctrl, byte[] data, int time)
		{
			control = ctrl;
			buffer = new byte[data.Length];
			for(int ix = 0; ix< data.Length; ++ix)
				buffer[ix] = data[ix];
			interval = time;
		}

		public COM_buffer(byte ctrl, byte[] data)
		{
			control = ctrl;
			buffer = new byte[data.Length];
			for(int ix = 0; ix< data.Length; ++ix)
				buffer[ix] = data[ix];
			interval = 0;
		}

		public COM_buffer(byte ctrl, int time)
		{
			control = ctrl;
			buffer = new byte[0] {};
			interval = time;
		}
	}


	public class COM_recieve : IDisposable
	{
		//コンストラクタ
		public COM_recieve()
		{
			//待ち行列作成
			waittinglist = new Swaittinglist();

			//待ち行列ガベコレスレッド作成
			TH = new Thread(new ThreadStart(purge_wait));

			//バックグラウンドで動作
			TH.IsBackground = true;

			//スレッド開始
			TH.Start();
		}

		public void Dispose()
		{
			if(TH != null)
				TH.Abort();
			if(waittinglist != null)
				waittinglist.clear();
		}

		//属性(HardR)作成
		public byte HardRevision
		{
			//ゲット
			get
			{
				return HardR;
			}

			//セット
			set
			{
				HardR = value;
			}
		}

		//属性(SoftR)作成
		public byte SoftRevision
		{
			//ゲット
			get
			{
				return SoftR;
			}

			//セット
			set
			{
				SoftR = value;
			}
		}

		//属性(dev)作成
		public SerialPort device
		{
			//ゲット
			get
			{
				return dev;
			}

			//セット
			set
			{
				dev = value;
			}
		}

		//待ち行列属性読み取り
		public Swaittinglist getwaittinglist
		{
			//読み取り
			get
			{
				return waittinglist;
			}
		}


		/// <summary>
		/// Accepts only 4- or 6-byte frames ending in CR (13); "iok\r" becomes the reply "iok". It
		/// serves only the oldest pending entry whose command and stage match, then calls remove
		/// without forcing, which keeps that entry for a second reply if the command has one.
		/// </summary>
		public void data_alival(byte[] data)
		{
			int cr = 13;
			
			int n = data.Length;
			
			if((n == 4 && data[3] == cr) || 
			   (n == 6 && data[5] == cr))
			{
				byte[] nd = new byte[n-1];
				int ix;
				for(ix=0; ix<n-1; ++ix)
					nd[ix] = data[ix];

				ArrayList ali = waittinglist.get_members();
				
				for(int j = 0; j<ali.Count; ++j)
				{
					Swaittinglist_member sme = (Swaittinglist_member) ali[j];
				
					// Rebuilds the key exactly as send formed it: the decimal tick followed by the
					// command as two upper-case hex digits.
					string key = sme.tick.ToString() + sme.command.ToString("X2");
					
					if(comp_cmd_rps(sme.command, sme.first, data))
					{
						Swaittinglist_value value = waittinglist.get_Value(key);
						if(value.waiter != null){
							value.waiter.set_response = new COM_buffer((byte)NUMERICS.CONTROL.REG, nd);
							value.waiter.unlock(value.first ? 0: 1);
						}
						waittinglist.remove(key, false);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Compares up to three bytes of the frame with the pattern for this stage and stops at the
		/// first '*'. So "v**" accepts any frame starting with 'v'. An unknown command never
		/// matches.
		/// </summary>
		private bool comp_cmd_rps(byte command, bool first, byte[] data)
		{
			string[] s = Scommand.get_cmd(command);

			if(s.Length == 0)
				return false;

			string use = first ? s[1] : s[2];

			byte[] rps = System.Text.Encoding.ASCII.GetBytes(use);
			
			bool b = true;
			
			for(int ix=0; ix <3; ++ix)
			{
				if(rps[ix] == 0x2A)
				{
					break;
				}
				else
				{	
					if(rps[ix] != data[ix])
					{
						b = false;
						break;
					}
				}
			}
			return b;
		}
		

		private void purge_wait()
		{
			while(true)
			{
				Thread.Sleep(100);
				
				if(waittinglist.count != 0)
				{
					waittinglist.purge(Environment.TickCount);
				}
				else if(temp_clear != null)
				{
					// Nothing waits, so no half of a PLEASE_LOOK reply may stay held.
					temp_clear();
				}
			}
		}



		//待ち行列
		private Swaittinglist waittinglist;

		//スレッド
		private Thread TH;

		//デバイス名
		private SerialPort dev;

		//ハードウエアのリビジョン番号
		private byte HardR;
		
		//ソフトウエアのリビジョン番号
		private  byte SoftR;
		
		//一定間隔でTicクリアーする処理を組み合わせる場合のデリゲートセット用
		public Temp_Clear temp_clear;
	}





	/// <summary>
	/// A caller sets set_command, then calls start, which blocks until the worker has run
	/// ASCOM_send once. It then reads the result from get_response's control byte.
	/// </summary>
	public class ASCOMcomminucator
	{
		public ASCOMcomminucator(b_SGR.Telescope ASCOM_, object Lock, Settings S, int timeunit)
		{
			this.ASCOM_ = ASCOM_;
			CurS = S;
			this.timeunit = timeunit;
			
			sendlock = Lock;
			lockking = new System.Threading.ManualResetEvent(false);

			threadlock = new System.Threading.ManualResetEvent(false);
			TH = new System.Threading.Thread(new System.Threading.ThreadStart(thread_worker));
			TH.Start();
			
		}

		public void Dispose()
		{
			if(parentlock != null)
			{
				obuf.control = 0x88;

				try
				{
					parentlock.Set();
				}
				catch
				{
				}
			}
			
			Alive = false;
			TH.Abort();
			lockking.Close();
			threadlock.Close();
		}


		//属性　使用済み属性
		public bool alocate
		{
			//ゲット
			get
			{
				return inUse;
			}

			//セット
			set
			{
				inUse = value;
			}
		}


		//属性　ハードウエア・リビジョン番号
		public byte HardRevision
		{
			get
			{
				return HardR;
			}
		}


		//属性　ソフトウエア・リビジョン番号
		public byte SoftRevision
		{
			get
			{
				return SoftR;
			}
		}


		//属性　送信バッファ
		public COM_buffer set_command
		{
			set
			{
				obuf = value;
			}
		}

		//属性　受信バッファ
		public COM_buffer get_response
		{
			get
			{
				return obuf;
			}
		}


		//属性　処理中かどうかを判定
		public bool busy
		{
			//ゲット
			get
			{
				return threadlock_flag;
			}
		}


		//スレッドロック解除
		private void unlock()
		{
			lockking.Set();
		}


		//データ送信開始
		public bool start(System.Threading.ManualResetEvent wakeme)
		{
			if(threadlock_flag == true)
			{
				return false;
			}

			parentlock = wakeme;

			wakeme.Reset();

			bool b = threadlock.Set();

			if(b)
				wakeme.WaitOne();

			// Gives the worker time to reset threadlock and clear busy after signalling. Without
			// it, an immediate next start could still see busy and return false.
			System.Threading.Thread.Sleep(10);

			return b;
		}


		//スレッド開始メソッド
		public void thread_worker()
		{

			//入出力終了までループ
			while(Alive)
			{
					
				//スレッドロック
				threadlock.WaitOne();

				//スレッドロックフラグを真にセット
				threadlock_flag = true;

				//スレッドロック解除イベントをクリア
				lockking.Reset();

				//ASCOM送信処理
				ASCOM_send();

				try
				{
					if(parentlock != null)
						parentlock.Set();

					parentlock = null;
				}
				catch
				{
				}

				//スレッドロック解除
				threadlock.Reset();

				//スレッドロックフラグを偽にセット
				threadlock_flag = false;
			}
		}

		private const int alph = 250;
		private bool Alive = true;
		private System.Threading.ManualResetEvent lockking;
		private System.Threading.ManualResetEvent threadlock;
		private bool threadlock_flag;
		private System.Threading.ManualResetEvent parentlock;
		private System.Threading.Thread TH;

		private object sendlock;

		private b_SGR.Telescope ASCOM_;
		private Settings CurS;
		private int timeunit;

		//送受信値
		private COM_buffer obuf = new COM_buffer();

		//ハードウエアのリビジョン番号
		private byte HardR, SoftR;

		//ASCOM A-SGR2
		byte[] dai1_a_SGR2 = {(byte)'a', (byte)'-', (byte)'S', (byte)'G', (byte)'R'};
		
		//使用中
		private bool inUse;

		/// <summary>
		/// For 0x10-0x12, 0x20-0x22, 0x30-0x32 and 0x40-0x42, the high nibble is a direction code
		/// (1 to 4) and the low nibble an action (0 timed pulse, 1 start moving, 2 stop). For
		/// example, 0x21 gives MoveAxis(+rate) on the primary axis. Other bytes move nothing and
		/// report REG when connected, even when parked. Moving while parked or disconnected, or
		/// with no telescope, reports OTHER.
		/// </summary>
		private void ASCOM_send()
		{
			double rate = 0.1;
			int secM = 0;
			int speed = 0;
			switch(obuf.control)
			{
				case 0x10:
				case 0x11:
				case 0x12:
				case 0x20:
				case 0x21:
				case 0x22:
				case 0x30:
				case 0x31:
				case 0x32:
				case 0x40:
				case 0x41:
				case 0x42:
					speed = (obuf.control & 0xf0) >> 4;
					secM = obuf.control & 0xf;
					break;
			}

			if(ASCOM_.has_telescope)
			{
				if(ASCOM_.Connected)
				{
					if((!ASCOM_.AtPark) || (speed == 0))
					{
						if(speed != 0)
						{
							ASCOM_.Direction = 0;
							ASCOM_.GDirection = 0;
							
							int ix = 0;
							switch(speed)
							{
								case 2://ra-
								rate = CurS.ASCOM_RA_rate;
								ASCOM_.GuideDirections("guideWest");
								ASCOM_.TelescopeAxes("axisPrimary");
								ix = 1;
								break;
				
								case 1://ra+
								rate = CurS.ASCOM_RA_rate;
								ASCOM_.GuideDirections("guideEast");
								ASCOM_.TelescopeAxes("axisPrimary");
								ix = -1;
								break;

								case 4://de-
								rate = CurS.ASCOM_DEC_rate;
								ASCOM_.GuideDirections("guideNorth");
								ASCOM_.TelescopeAxes("axisSecondary");
								ix = 1;
								break;
				
								case 3://de+
								rate = CurS.ASCOM_DEC_rate;
								ASCOM_.GuideDirections("guideSouth");
								ASCOM_.TelescopeAxes("axisSecondary");
								ix = -1;
								break;
							}

							double[] ax = ASCOM_.Axisrate;
							
							// Example: a setting of 0.5 with Axisrate {0.004, 0.003} scales to
							// 0.002, which is then raised to the floor of 0.003.
							rate = rate * ax[0];
							
							if(rate < ax[1])
								rate = ax[1];

							int milliSeconds = 0;
							// With the top bit set, the low 31 bits are already milliseconds
							// (0x800001F4 gives 500). Otherwise interval counts units of timeunit
							// (5 with timeunit 100 gives 500).
							if(((uint)obuf.interval & 0x80000000) != 0)
								milliSeconds = obuf.interval & 0x7fffffff;
							else
								milliSeconds = obuf.interval * timeunit;
						
							//ここらへんを排他制御する。
							lock(sendlock)
							{
								switch(secM)
								{
									case 0:
									if(ASCOM_.CanPulseGuide)
									{
										// Waits at most 4 × 25 ms for a pulse already in progress
										// to end.
										for(int i = 4; ASCOM_.IsPulseGuiding && i > 0; i--)
										{
											System.Threading.Thread.Sleep(25);
										}
										if(speed < 3)
										{
											if(ASCOM_.CanSetRightAscensionRate)
												ASCOM_.GuideRateRightAscension = rate;
										} else 	{
											if(ASCOM_.CanSetDeclinationRate)
												ASCOM_.GuideRateDeclination = rate;
										}
										ASCOM_.PulseGuide(milliSeconds);
									}
									else if(ASCOM_.CanMoveAxis)
									{
										ASCOM_.MoveAxis(rate * ix);
										System.Threading.Thread.Sleep(milliSeconds);
										ASCOM_.MoveAxis(0.0d);
									}
									break;

									case 1:
									if(ASCOM_.CanMoveAxis)
										ASCOM_.MoveAxis(rate * ix);
									break;

									case 2:
									if(ASCOM_.CanMoveAxis)
										ASCOM_.MoveAxis(0.0d);
									break;
								}
							}
							//ここまで
						}
						obuf.control = (byte)NUMERICS.CONTROL.REG;
					}
					else
					{
						obuf.control = (byte)NUMERICS.ERRORS.COMMERR.OTHER;
					}
				}
				else
				{
					obuf.control = (byte)NUMERICS.ERRORS.COMMERR.OTHER;
				}
			}
			else
			{
				obuf.control = (byte)NUMERICS.ERRORS.COMMERR.OTHER;
			}
		}
	}

	/// <summary>
	/// シリアルの送受信パイプ。Scommand の要求文字列（"**" はパルス時間の２桁）と CR を送り、
	/// １回目の応答 unlock(0)、Scommand が２回目を持つものは unlock(1) まで待つ。
	/// </summary>
	public class COMcomminucator : Comminucator
	{
		COM_recieve reciever;
		AutoResetEvent[] replies = new AutoResetEvent[] { new AutoResetEvent(false), new AutoResetEvent(false) };

		public COMcomminucator(COM_recieve reciever, object Lock, Settings S)
			: base(Lock, S, 0)
		{
			this.reciever = reciever;
		}

		//受信側（またはタイムアウト監視）から応答の到着を知らせる
		public void unlock(int n)
		{
			replies[n].Set();
		}

		/// <summary>
		/// Fails with COMMAND for an unknown byte and with ILLEAGLE for a closed port. It registers
		/// the pending entry before writing, so even a fast reply finds it. It then waits up to 500
		/// ms for the first reply, and another 500 ms for a second reply when the first came back
		/// as REG.
		/// </summary>
		protected override void send()
		{
			byte command = obuf.control;
			string[] s = Scommand.get_cmd(command);
			if(s.Length == 0)
			{
				obuf = new COM_buffer((byte)NUMERICS.ERRORS.COMERR.COMMAND, new byte[0]);
				return;
			}
			SerialPort device = reciever.device;
			if(device == null || !device.IsOpen)
			{
				obuf = new COM_buffer((byte)NUMERICS.ERRORS.COMMERR.ILLEAGLE, new byte[0]);
				return;
			}
			// Clears signals left by late replies to earlier requests.
			replies[0].Reset();
			replies[1].Reset();
			bool two = Scommand.has_2nd_rsp(command);
			// interval is clamped to 0..99 and written as two digits: 7 turns "w**" into "w07\r",
			// and 150 gives "w99\r".
			string line = s[0].Replace("**", Math.Min(Math.Max(obuf.interval, 0), 99).ToString("00")) + "\r";

			// data_alival がキーを tick と命令から作り直す
			Swaittinglist list = reciever.getwaittinglist;
			int tick = Environment.TickCount;
			while(!list.add(tick.ToString() + command.ToString("X2"), new Swaittinglist_value(command, this, Environment.TickCount + 500)))
				tick++;
			lock(sendlock)
			{
				device.Write(line);
			}
			if(!wait(replies[0], 500)) return;
			if(two && obuf.control == (byte)NUMERICS.CONTROL.REG)
			{
				if(!wait(replies[1], 500)) return;
				// "ini" の２回目の応答 "v**" はハードとソフトのリビジョン
				if(command == (byte)NUMERICS.USBCOM.ACCEPT && obuf.control == (byte)NUMERICS.CONTROL.REG && obuf.buffer.Length >= 3)
				{
					// For the reply "v12", the hardware revision becomes 1 and the software
					// revision 2.
					reciever.HardRevision = hex(obuf.buffer[1]);
					reciever.SoftRevision = hex(obuf.buffer[2]);
				}
			}
		}

		/// <summary>
		/// Returns the value of one ASCII hex digit, so 'A' gives 10. A non-hex character throws
		/// FormatException.
		/// </summary>
		private static byte hex(byte c)
		{
			return Byte.Parse(((char)c).ToString(), System.Globalization.NumberStyles.HexNumber);
		}
	}

}
