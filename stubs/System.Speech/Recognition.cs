// Stand-in for System.Speech (Windows only; Mono has none): the recognizer hears nothing.
// RecognizeAsync starts and SpeechRecognized is never raised.
using System;
using System.Globalization;

namespace System.Speech.Recognition
{
	public enum RecognizeMode
	{
		Single,
		Multiple,
	}

	public class RecognizedPhrase
	{
		internal RecognizedPhrase() { }

		public string Text { get; internal set; }
		public float Confidence { get; internal set; }
	}

	public sealed class RecognitionResult : RecognizedPhrase
	{
		internal RecognitionResult() { }
	}

	public class RecognitionEventArgs : EventArgs
	{
		internal RecognitionEventArgs(RecognitionResult result) { Result = result; }

		public RecognitionResult Result { get; }
	}

	public class SpeechRecognizedEventArgs : RecognitionEventArgs
	{
		internal SpeechRecognizedEventArgs(RecognitionResult result) : base(result) { }
	}

	public class Grammar
	{
		protected Grammar() { }
		public Grammar(GrammarBuilder builder) { }
	}

	public class DictationGrammar : Grammar
	{
		public DictationGrammar() { }
	}

	public class Choices
	{
		/// <summary>
		/// The phrases are discarded here; in System.Speech they become what a grammar built from
		/// them can match.
		/// </summary>
		public Choices(params string[] phrases) { }
	}

	public class GrammarBuilder
	{
		public GrammarBuilder() { }
		public GrammarBuilder(Choices alternateChoices) { }
		public void Append(string phrase) { }
		public void Append(Choices alternateChoices) { }
	}

	public class SpeechRecognitionEngine : IDisposable
	{
		public SpeechRecognitionEngine() { }
		public SpeechRecognitionEngine(CultureInfo culture) { }

		public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized { add { } remove { } }

		public void SetInputToDefaultAudioDevice() { }
		public void LoadGrammar(Grammar grammar) { }
		public void RecognizeAsync(RecognizeMode mode) { }
		public void RecognizeAsyncStop() { }
		public void RecognizeAsyncCancel() { }
		public void Dispose() { }
	}
}
