/*
 * Converts IServerSession references to and from a 4-byte stub id. On the client, Encode requires
 * the value to be a proxy, and Decode gets or creates a ServerSessionProxy for the id. On the
 * server, Encode gets or creates a ServerSessionStub keyed by the instance, and Decode looks up
 * the stub and returns its wrapped instance. The result of ILog.RegisterClient travels this way.
 */
namespace Ixvera.IFace.Logi {
  using System.IO;
  using Ixvera.Proglibs.Dus;
  using Ixvera.Proglibs.Ipc2;
  #region [policy]
  #endregion [policy]
  public static class ServerSessionMarshaller {
    public static int SizeOf(IServerSession value) {
          return sizeof(int);
    }
    public static void Encode(BinaryWriter toSend, IServerSession serverSession, ConnectionHandler ch, IInterfaceBrokers brokers) {
          if (!ch.IsServer) {
            // A value that does not implement IProxy makes this cast throw InvalidCastException.
            var proxy = (IProxy)serverSession;
            toSend.Write(proxy.StubId);
          } else {
            var stub = ch.GetOrCreateStub(serverSession, typeof(IServerSession), (key, id, handler) => brokers.Logi.MakeServerSessionStub(key, id, handler, brokers, serverSession));
            toSend.Write(stub.Id);
          }
    }
    public static IServerSession Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers) {
          IServerSession serverSession = null;
          var id = data.ReadInt32();
          if (!ch.IsServer) {
              serverSession = ch.GetOrCreateProxy(id, (stubId, handler) => brokers.Logi.MakeServerSessionProxy(stubId, handler, brokers)) as IServerSession;
          } else {
              var stub = ch.GetStub(id);
              serverSession = brokers.Logi.GetServerSessionInstance(stub);
          }
          return serverSession;
    }
  }
}
