/*
 * Dispatches requests addressed to one IServerSession stub on the server side into calls on the
 * wrapped instance. Receive skips the module id, reads the function id, decodes the arguments in
 * the order the proxy wrote them, frees the request and then calls the instance. Void methods
 * answer with an empty reply, and GetZippedLogDir answers with its string. REMOVE_REF lowers the
 * reference count through the connection handler, and an unknown function id is reported with
 * Dus.Fatal.
 */
namespace Ixvera.IFace.Logi {
  using Ixvera.Proglibs.Dus;
  using Ixvera.Proglibs.Ipc2;
  #region [policy]
  #endregion [policy]
  internal class ServerSessionStub : IStub {
  
    private readonly byte mModuleId;
    private readonly ConnectionHandler mConnection;
    private readonly IInterfaceBrokers mBrokers;
    /// <summary>
    /// The count starts at 1, and DecreaseReferenceCount returns the remaining value to its caller.
    /// </summary>
    private int mReferenceCount = 1;
    
    internal ServerSessionStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IServerSession instance) {
      mModuleId = ch.GetModuleId("logi");
      Key = key;
      Id = id;
      mConnection = ch;
      mBrokers = brokers;
      Instance = instance;
    }
    
    internal IServerSession Instance { get; }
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
        case FunctionID.SERVERSESSION__REMOVE_REF:
          { int count = IntMarshaller.Decode(data.Reader, ch);
          DecreaseReferenceCountLocked(count);
          toBeSent = ch.Allocate(0);
          ch.Free(data);
          break; }
        case FunctionID.SERVERSESSION_REGISTER_LOGGING_CLIENT:
          { ILoggingClient client = LoggingClientMarshaller.Decode(data.Reader, ch, mBrokers);
          // The request is freed before the instance call, so the buffer is not held while that
          // call runs.
          ch.Free(data);
          Instance.RegisterLoggingClient(client);
          toBeSent = ch.Allocate(0);
          break; }
        case FunctionID.SERVERSESSION_CREATE_ZIPPED_LOG_FILE:
          { ZipLogType type = ZipLogTypeMarshaller.Decode(data.Reader, ch);
          ICreateZipLogFileClient client = CreateZipLogFileClientMarshaller.Decode(data.Reader, ch, mBrokers);
          ch.Free(data);
          Instance.CreateZippedLogFile(type, client);
          toBeSent = ch.Allocate(0);
          break; }
        case FunctionID.SERVERSESSION_CREATE_ZIPPED_LOG_FILE_WITH_ERROR_CODE:
          { ZipLogType type = ZipLogTypeMarshaller.Decode(data.Reader, ch);
          string errorCode = StringMarshaller.Decode(data.Reader, ch);
          // The read order of type, error code and client has to match the proxy's write order, or
          // later fields decode from the wrong bytes.
          ICreateZipLogFileClient client = CreateZipLogFileClientMarshaller.Decode(data.Reader, ch, mBrokers);
          ch.Free(data);
          Instance.CreateZippedLogFileWithErrorCode(type, errorCode, client);
          toBeSent = ch.Allocate(0);
          break; }
        case FunctionID.SERVERSESSION_GET_ZIPPED_LOG_DIR:
          { ch.Free(data);
          string retVal = Instance.GetZippedLogDir();
          int toSendSize = 0;
          // The reply size depends on the returned string, so the instance is called before the
          // reply is allocated.
          toSendSize += StringMarshaller.SizeOf(retVal);
          toBeSent = ch.Allocate(toSendSize);
          StringMarshaller.Encode(toBeSent.Writer, retVal, ch);
          break; }
        case FunctionID.SERVERSESSION_UNREGISTER_CLIENT:
          { ch.Free(data);
          Instance.UnregisterClient();
          toBeSent = ch.Allocate(0);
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
      // Example: a count of 1 with a remove-ref of 1 leaves 0 and passes, while 1 minus 2 gives -1
      // and fails.
      Dus.Assert(mReferenceCount >= 0, "Negative reference count");
      return mReferenceCount;
    }
    
    private void DecreaseReferenceCountLocked(int amount) {
      mConnection.DecreaseStubReferenceCount(this, amount, typeof(IServerSession));
    }

  }
}
