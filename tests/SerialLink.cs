using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tests
{
  /// <summary>
  /// A serial port for a test: socat links a pty at Port and connects it either to the serial
  /// instrument stand-in or, for Peer, to a second pty that the test plays the device on.
  /// </summary>
  public sealed class SerialLink : IDisposable
  {
    private readonly Process socat;
    public readonly string Port;
    public readonly string PeerPath;
    private bool disposed;

    private SerialLink(string port, string other, string peerPath)
    {
      Port = port;
      PeerPath = peerPath;
      File.Delete(port);   // a link left behind
      socat = Process.Start(new ProcessStartInfo("socat", "pty,link=" + port + ",raw,echo=0 " + other) { UseShellExecute = false });
      for (int i = 0; i < 100 && !(File.Exists(port) && (peerPath == null || File.Exists(peerPath))); i++) Thread.Sleep(50);
      if (!File.Exists(port)) throw new Exception("socat made no pty at " + port);
    }

    /// <summary>
    /// The stand-in of stubs/SerialDevices answering as kind.
    /// </summary>
    public static SerialLink StandIn(string kind, string port, string option = "")
    {
      string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SerialDevices.exe");
      SerialLink link = new SerialLink(port, "EXEC:\"mono " + exe + " " + (kind + " " + option).Trim() + "\"", null);
      Thread.Sleep(1000);   // until the stand-in has started
      return link;
    }

    /// <summary>
    /// A device the test plays itself, through the file Peer opens.
    /// </summary>
    public static SerialLink Peer(string port)
    {
      string peer = Path.Combine(Ui.NewTempDir(), "peer");
      return new SerialLink(port, "pty,link=" + peer + ",raw,echo=0", peer);
    }

    public FileStream OpenPeer()
    {
      return new FileStream(PeerPath, FileMode.Open, FileAccess.ReadWrite);
    }

    public void Dispose()
    {
      if (disposed) return;
      disposed = true;
      try { socat.Kill(); } catch (InvalidOperationException) { }
      socat.WaitForExit(2000);
      socat.Dispose();
      File.Delete(Port);
      if (PeerPath != null) File.Delete(PeerPath);
    }
  }
}
