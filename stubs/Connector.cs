// Stand-in for the maker's IPC runtime (Ixvera.Proglibs.Ipc2): serving a module over TCP and
// connecting to it, only as far as the logi module calls it.
namespace Ixvera.Proglibs.Ipc2 {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Net.Sockets;
  using Ixvera.Proglibs.Dus;
  /// <summary>
  /// The port is the environment variable IPC2_PORT, else DEFAULT_PORT. A connection opens with
  /// the client's hello: its module name, protocol checksum and referenced interfaces. The server
  /// answers 1 when the hello equals its own, else 0, and then closes.
  /// </summary>
  public class Connector {
    private const int DEFAULT_PORT = 47210;
    private string mProtocolChksum;
    private TcpListener mListener;
    private readonly List<ConnectionHandler> mConnections = new List<ConnectionHandler>();

    private static int Port {
      get { return int.TryParse(Environment.GetEnvironmentVariable("IPC2_PORT"), out int port) ? port : DEFAULT_PORT; }
    }

    public void SetProtocolChksum(string checksum) {
      mProtocolChksum = checksum;
    }

    /// <summary>
    /// Listens on the loopback address, or on every address when allowRemote. Each accepted
    /// connection gets its own handler, whose stub 0 is made by rootStubFactory for instance.
    /// </summary>
    protected void RegisterServerImpl(string moduleName, bool allowRemote, Type type, object instance, Func<object, int, ConnectionHandler, IStub> rootStubFactory, List<string> referencedInterfaces) {
      var listener = new TcpListener(allowRemote ? IPAddress.Any : IPAddress.Loopback, Port);
      listener.Start();
      mListener = listener;
      ConnectionHandler.StartThread(() => {
        try {
          while (true) {
            TcpClient client = listener.AcceptTcpClient();
            ConnectionHandler.StartThread(() => Accept(client, moduleName, type, instance, rootStubFactory, referencedInterfaces));
          }
        } catch (Exception e) when (e is SocketException || e is ObjectDisposedException) {
          // The listener was stopped.
        }
      });
    }

    protected void UnregisterServerImpl() {
      mListener.Stop();
      lock (mConnections) {
        foreach (ConnectionHandler ch in mConnections) {
          ch.Close();
        }
        mConnections.Clear();
      }
    }

    /// <summary>
    /// A null host is this machine.
    /// </summary>
    protected ConnectionHandler ConnectImpl(string moduleName, string host, List<string> referencedInterfaces) {
      var client = new TcpClient();
      client.Connect(host ?? IPAddress.Loopback.ToString(), Port);
      byte[] hello = Hello(moduleName, referencedInterfaces);
      var writer = new BinaryWriter(client.GetStream());
      writer.Write(hello.Length);
      writer.Write(hello);
      if (client.GetStream().ReadByte() != 1) {
        client.Close();
        Dus.Fatal("The server refused the connection to " + moduleName);
      }
      var ch = new ConnectionHandler(client, false, referencedInterfaces);
      ch.Start();
      return ch;
    }

    protected void DisconnectImpl(ConnectionHandler ch) {
      ch.Close();
    }

    private void Accept(TcpClient client, string moduleName, Type type, object instance, Func<object, int, ConnectionHandler, IStub> rootStubFactory, List<string> referencedInterfaces) {
      try {
        var reader = new BinaryReader(client.GetStream());
        bool accepted = reader.ReadBytes(reader.ReadInt32()).SequenceEqual(Hello(moduleName, referencedInterfaces));
        client.GetStream().WriteByte(accepted ? (byte)1 : (byte)0);
        if (!accepted) {
          client.Close();
          return;
        }
      } catch (IOException) {
        client.Close();
        return;
      }
      var ch = new ConnectionHandler(client, true, referencedInterfaces);
      ch.GetOrCreateStub(instance, type, rootStubFactory);
      lock (mConnections) {
        mConnections.RemoveAll(c => !c.IsConnected);
        mConnections.Add(ch);
      }
      ch.Start();
    }

    private byte[] Hello(string moduleName, List<string> referencedInterfaces) {
      var hello = new MemoryStream();
      var writer = new BinaryWriter(hello);
      StringMarshaller.Encode(writer, moduleName, null);
      StringMarshaller.Encode(writer, mProtocolChksum, null);
      foreach (string name in referencedInterfaces) {
        StringMarshaller.Encode(writer, name, null);
      }
      return hello.ToArray();
    }
  }
}
