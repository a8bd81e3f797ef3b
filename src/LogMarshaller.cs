/*
 * Converts an ILog reference to and from the 4-byte stub id that is sent on the wire. A client
 * writes the id of its proxy and turns a received id into a proxy. A server writes the id of the
 * stub it gets or creates for the instance and turns a received id back into the local instance.
 */
namespace Ixvera.IFace.Logi {
  using System.IO;
  using Ixvera.Proglibs.Dus;
  using Ixvera.Proglibs.Ipc2;
  #region [policy]
  #endregion [policy]
  public static class LogMarshaller {
    public static int SizeOf(ILog value) {
          return sizeof(int);
    }
    public static void Encode(BinaryWriter toSend, ILog log, ConnectionHandler ch, IInterfaceBrokers brokers) {
          if (!ch.IsServer) {
            var proxy = (IProxy)log;
            toSend.Write(proxy.StubId);
          } else {
            var stub = ch.GetOrCreateStub(log, typeof(ILog), (key, id, handler) => brokers.Logi.MakeLogStub(key, id, handler, brokers, log));
            toSend.Write(stub.Id);
          }
    }
    public static ILog Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers) {
          ILog log = null;
          var id = data.ReadInt32();
          if (!ch.IsServer) {
              log = ch.GetOrCreateProxy(id, (stubId, handler) => brokers.Logi.MakeLogProxy(stubId, handler, brokers)) as ILog;
          } else {
              var stub = ch.GetStub(id);
              log = brokers.Logi.GetLogInstance(stub);
          }
          return log;
    }
  }
}
