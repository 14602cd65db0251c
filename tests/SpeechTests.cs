using System;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Kinect;
using Xunit;

namespace IxneTix.Tests {
  [Collection("singletons")]
  public class SpeechTests {

    /// <summary>
    /// Asks the question, then lets the stand-in sensor's microphone hear the spoken lines.
    /// </summary>
    static void Hear(GameServer server, String question, String spoken) {
      server.Send(question);
      Assert.True(SpinWait.SpinUntil(() => GameStatus.Instance.waitingForAnswer, 5000));
      // The recognizer is not kept; the answers read from the server afterwards show that
      // constructing it is enough for the lines to be heard.
      new SpeechRecognizer(new KinectSensor(new MemoryStream(Encoding.UTF8.GetBytes(spoken))));
    }

    [Fact]
    public void SpokenCommandsAnswerAVoiceQuestion() {
      using(var server = new GameServer()) {
        Hear(server, "belbevanQuestion@{\"id\": \"3\", \"player\": \"surgeon\", \"answer\": \"bisturi,garza\", \"type\": \"voice\"}",
             "bisturi\npinza\nbuongiorno\n");
        // Each spoken line brings one answer, in order: the expected "bisturi" answers True, while
        // "pinza" and "buongiorno" answer False with an empty answer.
        Assert.Equal("belbevanAnswer@{\"id\" : \"3\", \"correct\" : \"True\", \"answer\" : \"bisturi\"}", server.ReadLine());
        Assert.Equal("belbevanAnswer@{\"id\" : \"3\", \"correct\" : \"False\", \"answer\" : \"\"}", server.ReadLine());
        Assert.Equal("belbevanAnswer@{\"id\" : \"3\", \"correct\" : \"False\", \"answer\" : \"\"}", server.ReadLine());
      }
    }

    [Fact]
    public void SpeechDoesNotAnswerAGestureQuestion() {
      using(var server = new GameServer()) {
        Hear(server, "belbevanQuestion@{\"id\": \"4\", \"player\": \"nurse\", \"answer\": \"garza\", \"type\": \"gesture\"}",
             "garza\nbuongiorno\n");
        // The rejected line answers False, so an answer for "garza" would have come before it.
        Assert.Equal("belbevanAnswer@{\"id\" : \"4\", \"correct\" : \"False\", \"answer\" : \"\"}", server.ReadLine());
      }
    }
  }
}
