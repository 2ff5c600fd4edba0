using System;
using System.Runtime.InteropServices;

namespace USB_HID_port
{
	/// <summary>
	/// 実際に受信したレポートを格納することに使用されるクラス
	/// よく使われるタイプのレポートなのでこの構造
	/// 普段は使われないタイプのレポートを受信したときはRawDataプロパティから受信したデータを全て読み出し
	/// 適当なコードを記述してください
	/// </summary>
	public class SpecifiedInputReport : InputReport
	{
		private byte[] arrData;
	
		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="oDev">親HIDデバイス</param>
		public SpecifiedInputReport(HIDDevice oDev) :
			base(oDev)
		{
		}

		/// <summary>
		/// 実際のデータを確保します
		/// </summary>
		public override void ProcessData()
		{
			arrData = Buffer;
		}

		
		/// <summary>
		/// 本体からの受信データ
		/// </summary>
		public byte[] Data
		{
			get
			{
				// Byte 1 holds the payload length and the payload starts at byte 2, e.g. {id, 3,
				// a, b, c, ...} gives {a, b, c}. Byte 1 plus 2 must not exceed the buffer length.
				byte[] arr = new byte[arrData[1]];
				for(int i=0; i<arr.Length; i++){
					arr[i] = arrData[i+2];
				}
				return arr;
			}
		}

		/// <summary>
		/// 実際に受け取ったデータ
		/// </summary>
		public byte[] rawData
		{
			get
			{
				return arrData;
			}
		}
	}
	
	/// <summary>
	/// Exceptionを生成する非常に簡素なクラスです
	/// HIDDeviceが直接使用します
	/// </summary>
	public class HIDDeviceException : ApplicationException
	{
		public HIDDeviceException(string strMessage) :
			base(strMessage)
		{
		}
		
		/// <summary>
		/// Marshal.GetLastWin32ErrorからWin32Errorを取得して例外
		/// </summary>
		/// <param name="strMessage">例外メッセージ</param>
		/// <returns>生成された例外クラス</returns>
		public static HIDDeviceException GenerateWithWinError(string strMessage)
		{
			// Must be called straight after the failing Win32 call, before another call overwrites
			// the last error; for example, error 5 prints as 00000005.
			return new HIDDeviceException(string.Format("Msg:{0} WinEr:{1:X8}", strMessage, Marshal.GetLastWin32Error()));
		}
	
		/// <summary>
		/// 指定したエラーメッセージを持つ例外の生成
		/// </summary>
		/// <param name="strMessage">例外メッセージ</param>
		/// <returns>生成された例外クラス</returns>
		public static HIDDeviceException GenerateError(string strMessage)
		{
			return new HIDDeviceException(string.Format("Msg:{0}", strMessage));
		}

	}
}
