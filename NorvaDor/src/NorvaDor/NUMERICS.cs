namespace NorvaDor
{
	/// <summary>
	/// 制御装置との通信コード
	/// </summary>
	public class NUMERICS
	{
		/// <summary>応答の制御コード：REG は成功</summary>
		public enum CONTROL
		{
			REG = 0x00,
			PLEASE_LOOK = 0x74,	// 't' 二つのフレームで届く応答
		}

		/// <summary>接続制御コマンド（Scommand の表に従う）</summary>
		public enum USBCOM
		{
			ACCEPT = 0x00,		// "ini"
			T_START = 0x01,		// "lck"
			T_FINISH = 0x02,	// "ulk"
			REFUSE = 0x04,		// "bye"
		}

		/// <summary>エラーコード：すべて異なる非ゼロの値</summary>
		public class ERRORS
		{
			public enum COMERR
			{
				ABORT = 0x01,
				COMMAND = 0x02,
				TOUT = 0x03,	// シリアルの応答タイムアウト（２回目は 0x83）
				FORMAT = 0x04,
				ERR = 0x05,
			}

			public enum RES
			{
				NONE = 0x10,
				NACK = 0x11,
				TOUT = 0x12,
				COMMAND = 0x13,
				NODATA = 0x14,
				CRC = 0x15,
			}

			public enum COMMERR
			{
				BUSY = 0x20,
				ILLEAGLE = 0x21,
				PIPE = 0x22,
				EXCEPTION = 0x23,
				OTHER = 0xFF,	// ASCOM 送信の失敗
			}
		}
	}

	public class ports
	{
		public enum resulte_code
		{
			SERVER_ERROR = 0x7F,	// COMMERR.OTHER の下位７ビット
		}
	}

	/// <summary>
	/// PLEASE_LOOK の保持フレームを捨てる
	/// </summary>
	public delegate void Temp_Clear();
}
