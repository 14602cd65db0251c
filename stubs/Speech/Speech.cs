// Stand-in for the Speech Platform 11 (Microsoft.Speech) and its Kinect it-IT language pack: no
// speech engine behind it. It hears text, one utterance a line of the audio stream: a line that is a
// phrase of the loaded SRGS grammar is recognized with that phrase's tag, any other is rejected.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Speech.AudioFormat;

namespace Microsoft.Speech.AudioFormat
{
    public enum EncodingFormat { Pcm }

    public class SpeechAudioFormatInfo
    {
        public SpeechAudioFormatInfo(EncodingFormat encodingFormat, int samplesPerSecond, int bitsPerSample, int channelCount, int averageBytesPerSecond, int blockAlign, byte[] formatSpecificData)
        {
        }
    }
}

namespace Microsoft.Speech.Recognition
{
    public enum RecognizeMode { Single, Multiple }

    public class RecognizerInfo
    {
        public RecognizerInfo(string id, CultureInfo culture, IDictionary<string, string> additionalInfo)
        {
            Id = id;
            Culture = culture;
            AdditionalInfo = additionalInfo;
        }

        public string Id { get; private set; }
        public CultureInfo Culture { get; private set; }
        public IDictionary<string, string> AdditionalInfo { get; private set; }
    }

    /// <summary>
    /// An SRGS grammar read as its phrases, each item's text, with their tags as semantic values.
    /// </summary>
    public class Grammar
    {
        public Grammar(Stream stream)
        {
            XNamespace srgs = "http://www.w3.org/2001/06/grammar";
            Phrases = XDocument.Load(stream).Descendants(srgs + "item")
                .Where(item => item.Element(srgs + "tag") != null)
                .ToDictionary(item => string.Concat(item.Nodes().OfType<XText>().Select(text => text.Value)).Trim(),
                              item => item.Element(srgs + "tag").Value.Trim(),
                              StringComparer.OrdinalIgnoreCase);
        }

        internal Dictionary<string, string> Phrases { get; private set; }
    }

    public class SemanticValue
    {
        public SemanticValue(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    public class RecognitionResult
    {
        public RecognitionResult(SemanticValue semantics, float confidence)
        {
            Semantics = semantics;
            Confidence = confidence;
        }

        public SemanticValue Semantics { get; private set; }
        public float Confidence { get; private set; }
    }

    public class SpeechRecognizedEventArgs : EventArgs
    {
        public SpeechRecognizedEventArgs(RecognitionResult result)
        {
            Result = result;
        }

        public RecognitionResult Result { get; private set; }
    }

    public class SpeechRecognitionRejectedEventArgs : EventArgs
    {
    }

    public class SpeechRecognitionEngine
    {
        private readonly List<Grammar> grammars = new List<Grammar>();
        private Stream input;

        public SpeechRecognitionEngine(string recognizerId)
        {
        }

        public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;
        public event EventHandler<SpeechRecognitionRejectedEventArgs> SpeechRecognitionRejected;

        /// <summary>
        /// The one recognizer installed: the stand-in for the Kinect it-IT language pack.
        /// </summary>
        public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers()
        {
            var kinect = new RecognizerInfo("SR_MS_it-IT_Kinect_11.0", new CultureInfo("it-IT"), new Dictionary<string, string> { { "Kinect", "True" } });
            return new ReadOnlyCollection<RecognizerInfo>(new[] { kinect });
        }

        public void LoadGrammar(Grammar grammar)
        {
            grammars.Add(grammar);
        }

        public void SetInputToAudioStream(Stream audioSource, SpeechAudioFormatInfo audioFormat)
        {
            input = audioSource;
        }

        /// <summary>
        /// Hears the input on a background thread, one utterance a line: Single stops after the first,
        /// Multiple at the end of the stream.
        /// </summary>
        public void RecognizeAsync(RecognizeMode mode)
        {
            var reader = new StreamReader(input);
            var thread = new Thread(() =>
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Hear(line.Trim());
                    if (mode == RecognizeMode.Single)
                        break;
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private void Hear(string utterance)
        {
            foreach (Grammar grammar in grammars)
            {
                string tag;
                if (grammar.Phrases.TryGetValue(utterance, out tag))
                {
                    SpeechRecognized?.Invoke(this, new SpeechRecognizedEventArgs(new RecognitionResult(new SemanticValue(tag), 1)));
                    return;
                }
            }
            SpeechRecognitionRejected?.Invoke(this, new SpeechRecognitionRejectedEventArgs());
        }
    }
}
