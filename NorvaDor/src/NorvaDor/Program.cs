/*
 * Starts the main form once per user by locking the first byte of a lock file in the settings
 * folder, and shows a message and ends instead if another process holds that lock.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace NorvaDor
{
	static class Program
	{
		/// <summary>
		/// アプリケーションのメイン エントリ ポイント。二重起動は禁止。
		/// </summary>
		[STAThread]
		static void Main()
		{
			FileStream running;
			try
			{
				// ファイルのロックは別のプロセスからも見える
				running = new FileStream(Setting.xml_path() + "NorvaDor.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
				// Lock throws IOException when another process has this byte locked, which the
				// catch below treats as a second instance.
				running.Lock(0, 1);
			}
			catch (IOException)
			{
				MessageBox.Show(Language.get_string("二重起動は禁止されています。"));
				return;
			}
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new main());
			// The lock is held for the whole of Run and released when the stream closes.
			running.Close();
		}
	}
}
