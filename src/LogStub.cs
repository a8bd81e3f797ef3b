/*
 * Dispatches requests on the server side for one ILog instance. Receive skips the module id, reads
 * the function id, handles connect, remove-ref and RegisterClient, and returns the reply stream.
 * The connect reply carries the instance's stub id and the server version, which the connector
 * compares with its own.
 */
namespace Ixvera.IFace.Logi {
  using Ixvera.Proglibs.Dus;
  using Ixvera.Proglibs.Ipc2;
  #region [policy]
  #endregion [policy]
  internal class LogStub : IStub {
  
    private readonly byte mModuleId;
    private readonly ConnectionHandler mConnection;
    private readonly IInterfaceBrokers mBrokers;
    private int mReferenceCount = 1;
    private const string SERVER_VERSION = "1.0.0";
    
    internal LogStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, ILog instance) {
      mModuleId = ch.GetModuleId("logi");
      Key = key;
      Id = id;
      mConnection = ch;
      mBrokers = brokers;
      Instance = instance;
    }
    
    internal ILog Instance { get; }
    public int Id { get; }
    public object Key { get; }
  
    public bool LogCall(int methodId) {
      return true;
    }
    
    public ByteStream Receive(ByteStream data, ConnectionHandler ch) {
      ByteStream toBeSent = null;
      ByteMarshaller.Decode(data.Reader, ch); // skip module id
      var functionId = IntMarshaller.Decode(data.Reader, ch);
      switch((FunctionID)functionId) {
        case FunctionID.LOG__CONNECT:
          { int toSendSize = 0;
          toSendSize += LogMarshaller.SizeOf(Instance);
          toSendSize += StringMarshaller.SizeOf(SERVER_VERSION);
          toBeSent = ch.Allocate(toSendSize);
          // Each branch frees the request right after its last read from it. Here nothing follows
          // the header, so the request is freed at once.
          ch.Free(data);
          LogMarshaller.Encode(toBeSent.Writer, Instance, ch, mBrokers);
          StringMarshaller.Encode(toBeSent.Writer, SERVER_VERSION, ch);
          break; }
        case FunctionID.LOG__REMOVE_REF:
          { int count = IntMarshaller.Decode(data.Reader, ch);
          // The decrement goes through the connection handler, along with the interface type,
          // rather than changing mReferenceCount directly.
          DecreaseReferenceCountLocked(count);
          toBeSent = ch.Allocate(0);
          ch.Free(data);
          break; }
        case FunctionID.LOG_REGISTER_CLIENT:
          { string clientName = StringMarshaller.Decode(data.Reader, ch);
          ch.Free(data);
          // The request is already freed, so the instance call does not hold the buffer. The
          // result is sized afterwards, at 4 bytes for its stub id, before the reply is allocated.
          IServerSession retVal = Instance.RegisterClient(clientName);
          int toSendSize = 0;
          toSendSize += ServerSessionMarshaller.SizeOf(retVal);
          toBeSent = ch.Allocate(toSendSize);
          ServerSessionMarshaller.Encode(toBeSent.Writer, retVal, ch, mBrokers);
          break; }
        default: { Dus.Fatal("Unsupported method: " + functionId); break; }
      }
      return toBeSent;
    }
    
    public void IncreaseReferenceCount() {
      mReferenceCount++;
    }
    
    public int DecreaseReferenceCount(int amount) {
      mReferenceCount -= amount;
      // Example: a count of 2 followed by a remove-ref of 3 leaves -1, which fails this assertion.
      Dus.Assert(mReferenceCount >= 0, "Negative reference count");
      return mReferenceCount;
    }
    
    private void DecreaseReferenceCountLocked(int amount) {
      mConnection.DecreaseStubReferenceCount(this, amount, typeof(ILog));
    }

  }
}
