/*
 * Listens through the Kinect microphone array with an Italian recognizer and a grammar from the
 * resources, and checks recognized phrases against the commands GameStatus expects. Construction
 * starts recognition at once. A match with confidence 0.4 or more that GameStatus expects is
 * removed from the expected list and reported as a correct answer. Low-confidence or unexpected
 * speech counts as a wrong answer while a voice command is expected, and rejected speech always
 * does.
 */
using Microsoft.Speech.AudioFormat;
using Microsoft.Speech.Recognition;
using Microsoft.Kinect;
using System;
using System.Text;
using System.IO;

namespace IxneTix
{
    internal class SpeechRecognizer
    {
        private SpeechRecognitionEngine speechEngine ;
        private KinectSensor sensor;


        public SpeechRecognizer(KinectSensor _sensor)
        {
            this.sensor = _sensor;

            Init();
        }

        public void Init()
        {
            RecognizerInfo ri = GetKinectRecognizer();
            if (null != ri)
            {

                
                // If no installed recognizer matches, the engine stays null and no speech events
                // are raised.
                this.speechEngine = new SpeechRecognitionEngine(ri.Id);

                //filter speech
                using (MemoryStream ms = new MemoryStream(System.Text.Encoding.ASCII.GetBytes(IxneTix.Properties.Resources.SpeechGrammar)))
                {
                    // The grammar text is fed to Grammar as ASCII bytes in a stream, which is
                    // disposed once the grammar has loaded.
                    var g = new Grammar(ms);
                    this.speechEngine.LoadGrammar(g);
                }
                

                speechEngine.SpeechRecognized += SpeechRecognized;
                this.speechEngine.SpeechRecognitionRejected += SpeechRejected;
                
                // 16 kHz, 16-bit mono PCM, which is 32000 bytes per second and 2 bytes per block.
                speechEngine.SetInputToAudioStream(sensor.AudioSource.Start(), new SpeechAudioFormatInfo(EncodingFormat.Pcm, 16000, 16, 1, 32000, 2, null));
                // Multiple mode keeps recognizing after each result instead of stopping at the
                // first.
                speechEngine.RecognizeAsync(RecognizeMode.Multiple);

            }
        }

        private void SpeechRecognized(object sender, SpeechRecognizedEventArgs e)
        {

            // Recognized speech is ignored unless a voice command is expected, while
            // SpeechRejected reports a wrong answer in every case.
            if (GameStatus.Instance.commandType == GameStatus.INTERACTION_VOICE)
            {

                if (e.Result.Confidence >= 0.4 && GameStatus.Instance.checkExpectedCommand(e.Result.Semantics.Value.ToString()))
                {
                    GameStatus.Instance.popExpectedCommand(e.Result.Semantics.Value.ToString());
                    GameStatus.Instance.notifyAnswer(true, e.Result.Semantics.Value.ToString());
                }
                else
                    GameStatus.Instance.notifyAnswer(false, "");


            }
            
        }

        private void SpeechRejected(object sender, SpeechRecognitionRejectedEventArgs e)
        {
            GameStatus.Instance.notifyAnswer(false, "");
        }

        private static RecognizerInfo GetKinectRecognizer()
        {

            foreach (RecognizerInfo recognizer in SpeechRecognitionEngine.InstalledRecognizers())
            {
                string value;

                recognizer.AdditionalInfo.TryGetValue("Kinect", out value);
                // Both the Kinect flag and the it-IT culture are required, and the first
                // recognizer that has both is returned.
                if ("True".Equals(value, StringComparison.OrdinalIgnoreCase) && "it-IT".Equals(recognizer.Culture.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return recognizer;
                }
            }

            return null;
        }

    }
}
