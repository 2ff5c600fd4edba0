/*
 * Shows one message box at a time and plays audible alerts. voice_and_sound turns an alert type
 * into a wave file, a beep or a spoken phrase, depending on whether the named SAPI voice exists
 * and which language it reports, and returns the icon to pass to Show. Playback shares one
 * SoundPlayer and speech shares one SpVoice, and each new alert replaces or purges the one before.
 * Speech runs on the thread pool.
 */
using System;
using System.Media;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using SpeechLib;

namespace NorvaDor
{
	public class MSGBOX {

		/// <summary>
		/// Set while a box is open. A call made meanwhile returns without showing anything,
		/// including a reentrant call on the same thread while the modal box pumps messages, which
		/// the lock alone would let through.
		/// </summary>
		private static bool Message_ON = false;
		private static object thisLock = new object();
		private static SoundPlayer player;
		// Kept, so an asynchronous announcement is not cut off and the next one can purge it.
		private static SpVoice spVoice;

		public enum BeepType{
			SimpleBeep = -1,
			MB_OK = 0x00000000,
			MB_System_error = 0x00000010,
			MB_Information = 0x00000040,
			MB_Warning = 0x00000030,
			MB_Inquiry = 0x00000020
		}

		[DllImport("user32.dll")]
		public static extern bool MessageBeep(BeepType uType);

		public static void beep(BeepType BeepType){

			MessageBeep(BeepType);
		}

		//
		// Show method
		//
		public static void Show(string msg, string title, MessageBoxIcon ICON, Form owner){

			if(Message_ON){
				return;
			}
				
			// Calls from another thread are re-run on the owner's UI thread. With no owner, the
			// box is shown on the caller's thread.
			if(owner != null && owner.InvokeRequired){
				owner.Invoke(new Action<string, string, MessageBoxIcon, Form>(Show),
							 new object[] {msg, title, ICON, owner});
				return;
			}

			lock(thisLock){

				// Checked again under the lock, because another thread may have opened a box after
				// the first check.
				if(Message_ON){
					return;
				}
				
				Message_ON = true;
				try{
					System.Windows.Forms.MessageBox.Show(owner, msg, title, MessageBoxButtons.OK, ICON);
				}finally{
					Message_ON = false;
				}
			}

			return;
		}

		public class speak_params{
			public string text;
			public string voice;
			public speak_params(string text, string voice){
				this.text = text;
				this.voice = voice;
			}
		}

		/// <summary>
		/// Returns 0 when voice is empty or any step throws. Otherwise it returns 2 when the
		/// voice's language attribute contains ";9" past index 0, and 1 for any other value.
		/// </summary>
		public static int what_lung(string voice){

			int rtn = 0; //0:wav 1:Japanese 2:English

			if(voice != ""){
			
				try{
 					SpVoice spVoice = new SpVoiceClass();
					spVoice.Voice = spVoice.GetVoices("", "name=" + voice).Item(0);
					
					string lid = spVoice.Voice.GetAttribute("language");
					
					// An attribute of "x;9" gives IndexOf 1 and result 2. One without ";9" gives
					// -1 and result 1.
					if(lid.IndexOf(";9")>0){
						rtn = 2; //English
					}
					else{
						rtn = 1; //Japanese
					}
				}catch{
				}
			}
			return rtn;
		}

		/// <summary>
		/// With result 0, a known alert plays its wave file, and SimpleBeep or any unknown value
		/// falls back to MessageBeep. Otherwise the phrase for that language is queued for speech,
		/// and an unknown type stays silent. The icon depends only on sound, so SimpleBeep returns
		/// None.
		/// </summary>
		public static MessageBoxIcon voice_and_sound(BeepType sound, string voice){

			// rtn = 0: wav, rtn = 1: j, rtn = 2: e
			int rtn = what_lung(voice);
			string file = "";
			string speak = "";

			switch(rtn){
				
				case 0:
					//音
					switch(sound){
						case BeepType.MB_OK: file = @".\wave\MB_OK.wav";break;
						case BeepType.MB_System_error: file = @".\wave\MB_ICONHAND.wav";break;
						case BeepType.MB_Information: file = @".\wave\MB_ICONASTERISK.wav";break;
						case BeepType.MB_Warning: file = @".\wave\MB_ICONEXCLAMATION.wav";break;
						case BeepType.MB_Inquiry: file = @".\wave\MB_ICONQUESTION.wav";break;
						default: file = "";break;
					}
					break;
				
				case 1:
					//日本語
					switch(sound){
						case BeepType.MB_OK: speak = "ごちゅういください。";break;
						case BeepType.MB_System_error: speak = "システム エラーです。";break;
						case BeepType.MB_Information: speak = "おしらせです。";break;
						case BeepType.MB_Warning: speak = "けいこくです。";break;
						case BeepType.MB_Inquiry: speak = "といあわせです。";break;
						default: speak = "";break;
					}
					break;
			
				case 2:
					//English
					switch(sound){
						case BeepType.MB_OK: speak = "Attention please.";break;
						case BeepType.MB_System_error: speak = "System error.";break;
						case BeepType.MB_Information: speak = "You got a Information.";break;
						case BeepType.MB_Warning: speak = "You got a Warning.";break;
						case BeepType.MB_Inquiry: speak = "You got a Inquiry.";break;
						default: speak = "";break;
					}
					break;
			
				default:
					speak = "";
					break;
			}
			
			if(rtn == 0){
				if(file != ""){
					Sound(file);
				}
				else{
					beep(BeepType.SimpleBeep);
				}
			}
			else{
				if(speak != ""){
					try{
						speak_params speak_params = new speak_params(speak, voice);
						ThreadPool.QueueUserWorkItem(new WaitCallback(MSGBOX.speak), speak_params);
					}catch{
					}
				}
			}
				
			switch(sound){
				
				case BeepType.MB_OK: return MessageBoxIcon.None; 
				case BeepType.MB_System_error: return MessageBoxIcon.Hand; 
				case BeepType.MB_Information: return MessageBoxIcon.Asterisk; 
				case BeepType.MB_Warning: return MessageBoxIcon.Exclamation; 
				case BeepType.MB_Inquiry: return MessageBoxIcon.Question; 
				default: return MessageBoxIcon.None;
			}
		}
			
		/// <summary>
		/// Stops and disposes the previous player first so sounds never overlap. Play returns at
		/// once, and a failure to load or play the file falls back to a simple beep.
		/// </summary>
		public static void Sound(string file){

			if(player != null){
					StopSound();
			}

			try{
				//読み込む WAVEファイルを指定する
				player = new SoundPlayer(file);
	
				//再生する
				player.Play();
			}
			catch(Exception){
				beep(BeepType.SimpleBeep);
			}
		}

		static void StopSound()
        {
             if (player != null)
             {
                  player.Stop();
                  player.Dispose();
                  player = null;
             }
        }


   	/// <summary>
   	/// Thread-pool callback. It creates the shared SpVoice on first use and speaks asynchronously
   	/// with purge, which drops any phrase still playing. An empty voice name speaks nothing, and
   	/// all exceptions are swallowed.
   	/// </summary>
   	public static void speak(object o){

			speak_params speak_param = (speak_params)o;
		
			try{
  				if(spVoice == null) spVoice = new SpVoiceClass();
			
				if(speak_param.voice != ""){
					spVoice.Voice = spVoice.GetVoices("", "name=" + speak_param.voice).Item(0);
					spVoice.Speak(speak_param.text, SpeechLib.SpeechVoiceSpeakFlags.SVSFlagsAsync | SpeechLib.SpeechVoiceSpeakFlags.SVSFPurgeBeforeSpeak);		
				}
  			}catch(Exception){
			}
		}
	}
}
