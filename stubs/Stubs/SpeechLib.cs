// Stand-in: the SAPI speech library (SpeechLib). There is no speech engine here; two voices, one
// Japanese and one English, are known by name, and Speak writes what it would say to the
// standard error stream (as UTF-8 where the console's own encoding can't hold it). Only the
// members MSGBOX calls.
using System;

namespace SpeechLib
{
	[Flags]
	public enum SpeechVoiceSpeakFlags
	{
		SVSFDefault = 0,
		SVSFlagsAsync = 1,
		SVSFPurgeBeforeSpeak = 2,
	}

	public class SpObjectToken
	{
		internal string name, language;
		public string GetAttribute(string attribute)
		{
			return attribute == "language" ? language : (attribute == "name" ? name : "");
		}
	}

	public class ISpeechObjectTokens
	{
		internal System.Collections.Generic.List<SpObjectToken> tokens = new System.Collections.Generic.List<SpObjectToken>();
		public SpObjectToken Item(int index) { return tokens[index]; }
		public int Count { get { return tokens.Count; } }
	}

	public interface SpVoice
	{
		SpObjectToken Voice { get; set; }
		ISpeechObjectTokens GetVoices(string RequiredAttributes, string OptionalAttributes);
		int Speak(string Text, SpeechVoiceSpeakFlags Flags);
	}

	public class SpVoiceClass : SpVoice
	{
		/// <summary>name, language ids (SAPI's form: "411" Japanese, "409;9" English)</summary>
		static readonly string[,] voices = { { "Japanese", "411" }, { "English", "409;9" } };

		public SpObjectToken Voice { get; set; }

		/// <summary>Voices whose attributes match "key=value" pairs separated by ';'.</summary>
		public ISpeechObjectTokens GetVoices(string RequiredAttributes, string OptionalAttributes)
		{
			ISpeechObjectTokens list = new ISpeechObjectTokens();
			for (int i = 0; i < voices.GetLength(0); i++)
			{
				SpObjectToken t = new SpObjectToken();
				t.name = voices[i, 0];
				t.language = voices[i, 1];
				if (matches(t, RequiredAttributes) && matches(t, OptionalAttributes)) list.tokens.Add(t);
			}
			return list;
		}

		static bool matches(SpObjectToken t, string attributes)
		{
			foreach (string pair in (attributes ?? "").Split(';'))
			{
				string[] kv = pair.Split('=');
				if (kv.Length == 2 && !string.Equals(t.GetAttribute(kv[0].Trim().ToLower()), kv[1].Trim(), StringComparison.OrdinalIgnoreCase)) return false;
			}
			return true;
		}

		public int Speak(string Text, SpeechVoiceSpeakFlags Flags)
		{
			string line = "[" + (Voice != null ? Voice.name : "default") + "] " + Text;
			System.Text.Encoding console = Console.Error.Encoding;
			if (console.GetString(console.GetBytes(line)) == line) Console.Error.WriteLine(line);
			else
			{
				// Mono's console is ASCII when the C library lacks the locale: write UTF-8 then.
				byte[] bytes = System.Text.Encoding.UTF8.GetBytes(line + "\n");
				System.IO.Stream error = Console.OpenStandardError();
				error.Write(bytes, 0, bytes.Length);
				error.Flush();
			}
			return 0;
		}
	}
}
