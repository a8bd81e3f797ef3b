/*
 * Registers a local ILog implementation as the "LOGI" server and connects clients to it, both
 * through one shared LogConnector instance. On registration the base connector receives a factory
 * that wraps the instance in a LogStub. On connection a ConnectionHandler is opened, a
 * LOG__CONNECT request is sent, and the returned ILog proxy is decoded. The overloads that take no
 * brokers create a new InterfaceBrokers, and both the server and client paths set the same
 * protocol checksum before they register or connect.
 */
namespace Ixvera.IFace.Logi {
  using System.Collections.Generic;
  using System.Net.Sockets;
  using Ixvera.Proglibs.Dus;
  using Ixvera.Proglibs.Ipc2;
  using System.Linq;
  #region [policy]
  #endregion [policy]
  public class LogConnector : Connector
  {
    public static void RegisterServer(ILog instance) {
      RegisterServerUsingBrokers(instance, false, new InterfaceBrokers());
    }
    public static void RegisterServer(ILog instance, bool allowRemote) {
      RegisterServerUsingBrokers(instance, allowRemote, new InterfaceBrokers());
    }
    public static void RegisterServerUsingBrokers(ILog instance, IInterfaceBrokers brokers) {
      RegisterServerUsingBrokers(instance, false, brokers);
    }
    public static void RegisterServerUsingBrokers(ILog instance, bool allowRemote, IInterfaceBrokers brokers) {
      sInstance.SetProtocolChksum("AB128CE12219A06640421BEF2A26F773");
      List<string> referencedInterfaces = new List<string> {"logi"};
      sInstance.RegisterServerImpl("LOGI", allowRemote, typeof(ILog), instance, (key, id, ch) => brokers.Logi.MakeLogStub(key, id, ch, brokers, instance), referencedInterfaces);
    }
    public static void UnregisterServer() {
      sInstance.UnregisterServerImpl();
    }
    private const string CLIENT_VERSION = "1.0.0";
    public static ILog Connect() {
      return ConnectUsingBrokers(null, new InterfaceBrokers());
    }
    public static ILog Connect(string host) {
      return ConnectUsingBrokers(host, new InterfaceBrokers());
    }
    public static ILog ConnectUsingBrokers(IInterfaceBrokers brokers) {
      return ConnectUsingBrokers(null, brokers);
    }
    public static ILog ConnectUsingBrokers(string host, IInterfaceBrokers brokers) {
      sInstance.SetProtocolChksum("AB128CE12219A06640421BEF2A26F773");
      List<string> referencedInterfaces = new List<string> {"logi"};
      ConnectionHandler ch = sInstance.ConnectImpl("LOGI", host, referencedInterfaces);
      // The 9 bytes form the request header: a stub id and module id of 0, then LOG__CONNECT. The
      // request carries no arguments.
      ByteStream toSend = ch.Allocate(9);
      IntMarshaller.Encode(toSend.Writer, 0, ch);
      ByteMarshaller.Encode(toSend.Writer, 0, ch);
      IntMarshaller.Encode(toSend.Writer, (int)FunctionID.LOG__CONNECT, ch);
      // The reply holds the stub id of the server's ILog, which is decoded here into a proxy, and
      // then the server's version string, read in the same order LogStub writes them.
      ByteStream reply = ch.Send(toSend, true);
      ILog logProxy = LogMarshaller.Decode(reply.Reader, ch, brokers);
      string serverVersion = StringMarshaller.Decode(reply.Reader, ch);
      ch.Free(reply);
      Dus.Assert(serverVersion == CLIENT_VERSION, "Server version differs from client version (" + serverVersion + " != " + CLIENT_VERSION + ")");
      return logProxy;
    }
    public static void Disconnect(ILog connectorProxy) {
      sInstance.DisconnectImpl(((LogProxy)connectorProxy).GetConnectionHandler());
    }

    private static LogConnector sInstance = new LogConnector();
  }
}
