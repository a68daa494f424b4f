// Stand-in for System.Speech (Windows only; Mono has none): the synthesizer speaks to no device.
// Speak/SpeakAsync finish at once and raise SpeakCompleted; no voices are installed.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;

namespace System.Speech.Synthesis
{
	public enum VoiceGender
	{
		NotSet,
		Male,
		Female,
		Neutral,
	}

	public class VoiceInfo
	{
		internal VoiceInfo(string name, VoiceGender gender) { Name = name; Gender = gender; }

		public string Name { get; }
		public VoiceGender Gender { get; }
	}

	public class InstalledVoice
	{
		internal InstalledVoice(VoiceInfo info) { VoiceInfo = info; Enabled = true; }

		public VoiceInfo VoiceInfo { get; }
		public bool Enabled { get; set; }
	}

	public class Prompt
	{
		public Prompt(string textToSpeak) { Text = textToSpeak; }

		internal string Text;
	}

	public class SpeakCompletedEventArgs : AsyncCompletedEventArgs
	{
		internal SpeakCompletedEventArgs(Prompt prompt, bool cancelled) : base(null, cancelled, prompt) { Prompt = prompt; }

		public Prompt Prompt { get; }
	}

	public sealed class SpeechSynthesizer : IDisposable
	{
		static readonly ReadOnlyCollection<InstalledVoice> NoVoices = new ReadOnlyCollection<InstalledVoice>(new List<InstalledVoice>());

		/// <summary>
		/// Any value is kept; System.Speech throws ArgumentOutOfRangeException for Rate outside -10
		/// to 10 or Volume outside 0 to 100.
		/// </summary>
		public int Rate { get; set; }
		public int Volume { get; set; } = 100;

		public event EventHandler<SpeakCompletedEventArgs> SpeakCompleted;

		public ReadOnlyCollection<InstalledVoice> GetInstalledVoices() => NoVoices;

		public void SelectVoice(string name)
		{
			throw new ArgumentException("Cannot set voice. No matching voice is installed or the voice was disabled.", nameof(name));
		}

		public void SetOutputToDefaultAudioDevice() { }
		public void SetOutputToNull() { }
		/// <summary>
		/// Writes nothing to the stream; System.Speech writes the speech there as wave audio.
		/// </summary>
		public void SetOutputToWaveStream(Stream audioDestination) { }

		public void Speak(string textToSpeak) { Done(new Prompt(textToSpeak)); }

		public Prompt SpeakAsync(string textToSpeak)
		{
			var prompt = new Prompt(textToSpeak);
			Done(prompt);
			return prompt;
		}

		public void SpeakAsyncCancelAll() { }

		void Done(Prompt prompt) { SpeakCompleted?.Invoke(this, new SpeakCompletedEventArgs(prompt, false)); }

		public void Dispose() { }
	}
}
