using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace IxneTix.Tests {
  /// <summary>
  /// Stands in for the game's server: a listener on a free loopback port that SocketManager connects
  /// to. Disposing closes the server's side, which ends SocketManager's read thread, and brings
  /// GameStatus back to its starting state.
  /// </summary>
  sealed class GameServer : IDisposable {
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    readonly TcpClient client;
    readonly StreamReader reader;
    readonly StreamWriter writer;

    public GameServer() {
      listener.Start();
      Assert.True(SocketManager.Instance.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
      client = listener.AcceptTcpClient();
      client.ReceiveTimeout = 5000;
      reader = new StreamReader(client.GetStream());
      writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
    }

    public void Send(String line) {
      writer.WriteLine(line);
    }

    public String ReadLine() {
      return reader.ReadLine();
    }

    /// <summary>Closes the server's side, with a reset when asked, and waits for the read thread to end.</summary>
    public void Leave(bool reset) {
      if(reset) client.LingerState = new LingerOption(true, 0);
      client.Client.Close();
      var readThread = (System.Threading.Thread)typeof(SocketManager).GetField("readThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(SocketManager.Instance);
      Assert.True(readThread.Join(5000));
    }

    public void Dispose() {
      client.Close();
      listener.Stop();
      typeof(GameStatus).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }
  }

  [CollectionDefinition("singletons", DisableParallelization = true)]
  public class SingletonsCollection { }
}
