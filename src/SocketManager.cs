/*
 * Keeps one TCP connection to a game server. Connect opens it, wraps the stream in an
 * auto-flushing writer, and starts a background thread. That thread reads UTF-8 lines and passes
 * each one to GameStatus.ParseUpdateStatus. WriteOnSocket sends one line per call.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Kinect;


namespace IxneTix {
  class SocketManager {

    TcpClient tcpClient = null;
    NetworkStream clientStream;
    StreamWriter writer;
    Thread readThread;

    String SocketIP;
    int SocketPort;

    IPEndPoint serverEndPoint;

    private static SocketManager instance;
    public static SocketManager Instance {
      get {
        if(instance == null) {
          instance = new SocketManager();
        }
        return instance;
      }
    }
    private SocketManager() { }

    //returns false if an error has been found
    public bool Connect(String _socketIP = "127.0.0.1", int _socketPort = 9999) {

      this.SocketIP = _socketIP;
      this.SocketPort = _socketPort;
      tcpClient = new TcpClient();
      // The address must be a numeric IP, because IPAddress.Parse does not resolve host names.
      serverEndPoint = new IPEndPoint(IPAddress.Parse(SocketIP), SocketPort);

      try {
        tcpClient.Connect(serverEndPoint);
      } catch (SocketException e) {
        Console.Write("Socket error: " + e);
        tcpClient.Close();
        return false;
      }

      clientStream = tcpClient.GetStream();
      writer = new StreamWriter(clientStream);
      // With AutoFlush on, each WriteLine goes out at once with no explicit Flush.
      writer.AutoFlush = true;

      // The reader starts only after the stream exists, and it opens its own StreamReader on that
      // stream.
      readThread = new Thread(this.ReadFromSocket);
      readThread.Start();

      return true;
    }

    public void WriteOnSocket(String msg) {
      // Before a successful Connect the writer is null, so the message is dropped. Write errors
      // are logged to the console, not thrown.
      if(writer != null) {
        try {
          writer.WriteLine(msg);
          Console.Write("written: " + msg);
        } catch(IOException e) {
          Console.Write("unable to write on socket: " + e);
        } catch(ObjectDisposedException e) {
          Console.Write("unable to write on socket: " + e);
        }
      }
    }

    public void ReadFromSocket() {
      using(StreamReader sr = new StreamReader(tcpClient.GetStream(), System.Text.Encoding.UTF8)) {
        String line;

        // ReadLine returns null when the server closes the connection, and throws when it is
        // reset; either ends the thread and disposes the stream.
        try {
          while((line = sr.ReadLine()) != null) {
            System.Console.WriteLine(line);
            // This runs on the reader thread, so GameStatus fields change outside the caller's
            // thread.
            GameStatus.Instance.ParseUpdateStatus(line);
          }
        } catch(IOException e) {
          Console.Write("unable to read from socket: " + e);
        }
      }
    }
  }
}
