/*
 * Tests for the game protocol between GameStatus, SocketManager and a GameServer standing in for
 * the game's server. A question line sent from the server side must set GameStatus's expected
 * answer, and each answer must come back as one belbevanAnswer line. SocketManager must also cope
 * with a server that leaves, and fail to connect where nobody listens.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace IxneTix.Tests {
  [Collection("singletons")]
  public class ProtocolTests {

    /// <summary>
    /// The question is parsed on SocketManager's read thread, so the test spins until
    /// waitingForAnswer turns true and fails after five seconds instead of racing it.
    /// </summary>
    static void AwaitQuestion(GameServer server, String question) {
      server.Send(question);
      Assert.True(SpinWait.SpinUntil(() => GameStatus.Instance.waitingForAnswer, 5000));
    }

    [Fact]
    public void QuestionLineSetsTheExpectedAnswer() {
      using(var server = new GameServer()) {
        AwaitQuestion(server, "belbevanQuestion@{\"id\": \"7\", \"player\": \"surgeon\", \"answer\": \"a,b\", \"type\": \"voice\"}");
        GameStatus status = GameStatus.Instance;
        Assert.Equal(new[] { "a", "b" }, status.expectedCommand);
        Assert.Equal("surgeon", status.expectedCharacterName);
        Assert.Equal("7", status.expectedCommandID);
        Assert.Equal("voice", status.commandType);

        // A line with another prefix leaves the pending question as it was.
        status.ParseUpdateStatus("swipe@{\"id\": \"8\", \"answer\": \"c\", \"type\": \"gesture\"}");
        Assert.Equal(new[] { "a", "b" }, status.expectedCommand);
        Assert.Equal("7", status.expectedCommandID);
        Assert.Equal("voice", status.commandType);
      }
    }

    [Fact]
    public void AnswersAreSentUntilTheLastExpectedCommand() {
      using(var server = new GameServer()) {
        AwaitQuestion(server, "belbevanQuestion@{\"id\": \"7\", \"player\": \"nurse\", \"answer\": \"a,b\", \"type\": \"voice\"}");
        GameStatus status = GameStatus.Instance;

        Assert.True(status.checkExpectedCommand("a"));
        // After "a" is popped, checkExpectedCommand("a") is false, yet waitingForAnswer stays true
        // while "b" is left.
        status.popExpectedCommand("a");
        status.notifyAnswer(true, "a");
        Assert.Equal("belbevanAnswer@{\"id\" : \"7\", \"correct\" : \"True\", \"answer\" : \"a\"}", server.ReadLine());
        Assert.True(status.waitingForAnswer);
        Assert.False(status.checkExpectedCommand("a"));

        // A wrong answer goes out with an empty answer and leaves the question open.
        status.notifyAnswer(false, "");
        Assert.Equal("belbevanAnswer@{\"id\" : \"7\", \"correct\" : \"False\", \"answer\" : \"\"}", server.ReadLine());
        Assert.True(status.waitingForAnswer);

        // Popping the last expected command lets its answer end the wait.
        status.popExpectedCommand("b");
        status.notifyAnswer(true, "b");
        Assert.Equal("belbevanAnswer@{\"id\" : \"7\", \"correct\" : \"True\", \"answer\" : \"b\"}", server.ReadLine());
        Assert.False(status.waitingForAnswer);

        // With no question open, this answer writes nothing: the next line the server reads is
        // "next".
        status.notifyAnswer(true, "b");
        SocketManager.Instance.WriteOnSocket("next");
        Assert.Equal("next", server.ReadLine());
      }
    }

    [Fact]
    public void CorrectButtonAnswersTrue() {
      using(var server = new GameServer()) {
        AwaitQuestion(server, "belbevanQuestion@{\"id\": \"9\", \"player\": \"anesthesiologist\", \"answer\": \"intubare\", \"type\": \"gesture\"}");
        GameStatus.Instance.notifyAnswer(true, "");
        Assert.Equal("belbevanAnswer@{\"id\" : \"9\", \"correct\" : \"True\", \"answer\" : \"\"}", server.ReadLine());
      }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ServerLeavingEndsTheReaderAndDropsLaterWrites(bool reset) {
      // Exceptions escaping on any thread, SocketManager's read thread among them, are caught here
      // so the test can fail on them.
      Object unhandled = null;
      UnhandledExceptionEventHandler onUnhandled = (sender, e) => unhandled = e.ExceptionObject;
      AppDomain.CurrentDomain.UnhandledException += onUnhandled;
      using(var server = new GameServer()) {
        // A reset aborts the connection, and no reset closes it normally, so both ways of losing
        // the server are covered.
        server.Leave(reset);
        SocketManager.Instance.WriteOnSocket("next");
      }
      AppDomain.CurrentDomain.UnhandledException -= onUnhandled;
      Assert.Null(unhandled);
    }

    [Fact]
    public void ConnectWithNoServerListeningFails() {
      // A listener started and stopped gives a port that was free a moment ago and has nobody
      // listening on it, so the connection is refused.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      Assert.False(SocketManager.Instance.Connect("127.0.0.1", port));
    }
  }
}
