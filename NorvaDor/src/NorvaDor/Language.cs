/*
 * Translates UI messages between Japanese and one other language using a two-column DataTable
 * filled from a dictionary file. The constructor stores the thread culture's part before '-' in
 * lang and builds a table keyed on its "key" column. load_massage fills the table, and get_massage
 * and the MessageBox_Show overloads look messages up in it. When lang equals "ja", loading is
 * skipped, so messages pass through unchanged.
 */
using System;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Windows.Forms; // For MessageBoxButtons
using System.Data;

// ************************************************
// *                 2005/08/27     *
// *                 2005/11/02  
// ************************************************
namespace NorvaDor
{
	/// <summary>
	/// マルチランゲージ用、言語対応クラス
	/// </summary>
	public class Language
	{
		/// <summary>
		/// Base language of the dictionary: a header's first field must reduce to this, and a
		/// culture equal to it needs no loading.
		/// </summary>
		public const string key = "ja";

		/// <summary>
		/// コンテンツ
		/// </summary>
		DataTable table;
		/// <summary>
		/// Changing this through current_language flips the lookup direction of get_massage but
		/// does not reload the table.
		/// </summary>
		string lang = "";

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public Language()
		{
			lang = current_culture();	// 現在のロケールを読み取る
			table = new DataTable("language");
			DataColumn dc;

			// テーブルを作成する
			dc = new DataColumn();
			dc.DataType = System.Type.GetType("System.String");
			dc.ColumnName = "key";
			table.Columns.Add(dc);
			// The key column becomes the primary key, so adding a duplicate key throws;
			// load_massage catches that exception.
			DataColumn[] keys = new DataColumn[1];
			keys[0] = dc;

			// Create second column.
			dc = new DataColumn();
			dc.DataType = System.Type.GetType("System.String");
			dc.ColumnName = "conv";
			table.Columns.Add(dc);

			// プライマリキーを指定
			table.PrimaryKey = keys;
		}

		/// <summary>
		/// Desctructor ~Language
		/// </summary>
		~Language()
		{
			table.Dispose();
		}

		/// <summary>
		/// OSのカルチャー名を取得する
		/// </summary>
		/// <returns></returns>
		public static string current_culture()
		{
			CultureInfo currentCultureInfo = Thread.CurrentThread.CurrentCulture;
			// Keeps only the part before '-', e.g. "ja-JP" gives "ja" and "en-US" gives "en".
			return major(currentCultureInfo.Name);
		}

		/// <summary>
		/// 辞書をロードせずに持っているメッセージリソースを返す
		/// </summary>
		/// <param name="massage"></param>
		/// <returns>string</returns>
		public static string get_string(string massage)
		{
			// Static and independent of any loaded dictionary: only these five fixed messages are
			// known.
			if (current_culture() == key) return massage;

			switch (massage)
			{
				case "二重起動は禁止されています。": return "Duplicate activation was inhibitied.";
				case "α-SGRⅢ": return "a-SGR3";
				case "対象ソフトで異常が発生しました。": return "Addin-exposure rise error.";
				case "対象ソフトに接続出来ません。": return "Addin-exposure was not available.";
				case "レリーズ": return "Exposure";
				// An unknown message in a non-Japanese culture yields an empty string, not the
				// input.
				default: return "";
			}
		}
		#region accessor

		/// <summary>
		/// careent language
		/// </summary>
		public string current_language
		{
			set { lang = value; }
			get { return lang; }
		}

		/// <summary>
		/// 連想配列の個数
		/// </summary>
		public int contentsOfTable
		{
			get { return table.Rows.Count; }
		}
		#endregion
		#region Methods

		/// <summary>
		/// get_massage リソースとして持っているメッセージを辞書を元に切り替えて返す
		/// keyと連想配列の場所をきりかえて、メッセージを返す
		/// </summary>
		/// <param name="massage">変更する前のメッセージ</param>
		/// <returns>変更したメッセージ</returns>
		public string get_massage(string massage)
		{
			if (table.Rows.Count > 0)
			{
				if (lang != key)
				{
					// The first row whose key matches gives its conv column; escape keeps a quote
					// in the message from ending the filter literal.
					DataRow[] m = this.table.Select("key = '" + escape(massage) + "'");
					if (m.Length > 0) return m[0][1].ToString();
				}
				else
				{
					DataRow[] m = this.table.Select("conv = '" + escape(massage) + "'");
					if (m.Length > 0) return m[0][0].ToString();
				}
			}
			// An empty table or no matching row returns the input unchanged.
			return massage;
		}

		/// <summary>
		/// escape quotes for a filter expression
		/// </summary>
		private static string escape(string text)
		{
			if (text == null) return text;
			// Doubles single quotes for a filter literal, e.g. "it's" becomes "it''s".
			return text.Replace("'", "''");
		}

		/// <summary>
		/// load_massage 辞書からのメッセージを取り込む
		/// </summary>
		/// <param name="path">辞書のパス</param>
		public void load_massage(String path)
		{
			// A missing file leaves the table as it was, with no error.
			if (lang == key) return;

			if (!File.Exists(path))
				return;

			string line = "#";
			using (StreamReader _sr = new StreamReader(path))
			{
				// line starts as "#" so at least one line is read; blank and '#' lines are skipped
				// until the header, and a file holding nothing else throws.
				while (line.Trim().Length == 0 || line.Substring(0, 1) == "#")
				{
					if (_sr.EndOfStream) throw new System.Exception("Data dose not exist.");
					line = _sr.ReadLine();
				}

				// The header may use ',' or ';', but data lines below are split on ';' only.
				string[] str = line.Split(',', ';');
				// If the first header field is not "ja", nothing is loaded and the old table
				// stays.
				if (key == major(str[0]) && str.Length >= 2)
				{
					// この言語は何番目か
					int pos = 1;
					// For header "ja;en;de" and lang "de", pos becomes 2; a language not in the
					// header falls back to column 1.
					for (int i = 1; i < str.Length; ++i)
					{
						if (lang == major(str[i]))
						{
							pos = i;
							break;
						}
					}

					// Old entries are dropped only after a valid header has been found.
					table.Clear();
					while ((line = _sr.ReadLine()) != null)
					{
						if (line.Trim().Length > 0 && line.Substring(0, 1) != "#")
						{
							DataRow dr;
							string[] str2 = line.Split(';');
							// Lines with too few fields for the chosen column are skipped
							// silently.
							if (str2.Length > pos)
							{
								try
								{
									dr = table.NewRow();
									// Only leading whitespace is trimmed, so trailing spaces
									// become part of the key and lookups must match them.
									dr[0] = str2[0].TrimStart();
									dr[1] = str2[pos].TrimStart();
									table.Rows.Add(dr);
								}
								catch
								{
									// A rejected row, such as a duplicate key, is reported by its
									// key and loading continues.
									System.Windows.Forms.MessageBox.Show("\"" + str2[0].TrimStart() + "\" - rejected");
								}
							}
						}
					}
				}
				_sr.Close();
			}
		}

		/// <summary>
		/// major
		/// </summary>
		/// <param name="language"></param>
		/// <returns></returns>
		private static string major(string language)
		{
			string l1 = language.Trim();
			int pos = l1.IndexOf('-');
			// pos > 0 means a string that starts with '-' is returned whole.
			if (pos > 0)
			{
				l1 = l1.Substring(0, pos);
			}
			return l1;
		}

		#endregion
		#region Basic MessageBox
		public DialogResult MessageBox_Show(string text)
		{
			// Only the text is translated; captions in the other overloads are shown as given.
			return System.Windows.Forms.MessageBox.Show(get_massage(text));
		}
		public DialogResult MessageBox_Show(string text, string caption)
		{
			return System.Windows.Forms.MessageBox.Show(get_massage(text), caption);
		}
		public DialogResult MessageBox_Show(string mes, string caption, MessageBoxButtons buttons)
		{
			return System.Windows.Forms.MessageBox.Show(get_massage(mes), caption, buttons);
		}
		public DialogResult MessageBox_Show(
			string mes, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			return System.Windows.Forms.MessageBox.Show(get_massage(mes), caption, buttons, icon);
		}

		#endregion
	}
}
