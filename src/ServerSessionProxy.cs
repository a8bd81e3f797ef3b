/*
 * Stands in for a remote IServerSession on the client side and is obtained as the result of
 * ILog.RegisterClient. Each method sizes its request as the 9-byte header plus the SizeOf of each
 * argument. It then writes stub id, module id and function id, encodes the arguments in the order
 * ServerSessionStub decodes them, and blocks on Send until the reply arrives. Callback arguments
 * of type ILoggingClient and ICreateZipLogFileClient go through their own marshallers. Reference
 * counting and release work the same way as in the ILog proxy: the whole count is returned in one
 * message.
 */
namespace Ixvera.IFace.Logi {
  using System;
  using Ixvera.Proglibs.Dus;
  using Ixvera.Proglibs.Ipc2;
  #region [policy]
  #endregion [policy]
  internal class ServerSessionProxy : IServerSession, IProxy {
  
    /// <summary>
    /// This keeps the finalizer from releasing a second time once ReleaseReferences has run.
    /// </summary>
    private bool mDisposed = false;
    private ConnectionHandler mConnectionHandler;
    private readonly IInterfaceBrokers mBrokers;
    /// <summary>
    /// The count starts at 1 for the reference that created this proxy, and ReleaseReferences sends
    /// whatever value it has reached.
    /// </summary>
    private int mReferenceCount = 1;
    private byte mModuleId;
    
    public int StubId { get; }
  
    /// <summary>
    /// The module id is fetched once here by interface name and written into every request header.
    /// </summary>
    internal ServerSessionProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers) {
      StubId = stubId;
      mConnectionHandler = connectionHandler;
      mBrokers = brokers;
      mModuleId = mConnectionHandler.GetModuleId("logi");
    }
    
    ~ServerSessionProxy() {
      try {
        if (!mDisposed) {
          ReleaseReferences();
        }
      } catch (Exception) { }
    }
  
    /// <summary>
    /// The message is 13 bytes: the 9-byte header plus the count. The proxy is unlinked even when
    /// the connection is gone.
    /// </summary>
    public void ReleaseReferences() {
      mDisposed = true;
      if (mConnectionHandler.IsConnected) {
        ByteStream toSend = mConnectionHandler.Allocate(13);
        IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
        ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
        IntMarshaller.Encode(toSend.Writer, (int)FunctionID.SERVERSESSION__REMOVE_REF, mConnectionHandler);
        // The lock reads the count consistently with concurrent IncreaseReferenceCount calls.
        lock (this) {
          IntMarshaller.Encode(toSend.Writer, mReferenceCount, mConnectionHandler);
        }
        ByteStream reply = mConnectionHandler.Send(toSend, true);
        mConnectionHandler.Free(reply);
      }
      mConnectionHandler.RemoveProxy(StubId);
    }
  
    /// <summary>
    /// This is locked because it can run on a different thread from ReleaseReferences, including
    /// the finalizer thread.
    /// </summary>
    public void IncreaseReferenceCount() {
      lock (this) {
        mReferenceCount++;
      }
    }
  
    /// <summary>
    /// The client goes as a stub id, so its object must outlive the call; KeepAlive
    /// makes sure of that.
    /// </summary>
    public void RegisterLoggingClient(ILoggingClient client) {
      int toSendSize = 9;
      toSendSize += LoggingClientMarshaller.SizeOf(client);
      ByteStream toSend = mConnectionHandler.Allocate(toSendSize);
      IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
      ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
      IntMarshaller.Encode(toSend.Writer, (int)FunctionID.SERVERSESSION_REGISTER_LOGGING_CLIENT, mConnectionHandler);
      LoggingClientMarshaller.Encode(toSend.Writer, client, mConnectionHandler, mBrokers);
      // Send waits for the empty reply, so the server's RegisterLoggingClient has returned before
      // this method does.
      ByteStream reply = mConnectionHandler.Send(toSend, true);
      mConnectionHandler.Free(reply);
      GC.KeepAlive(client);
      // If this proxy were finalized early, it would send a remove-ref for the stub that is still
      // being called.
      GC.KeepAlive(this);
    }
  
    /// <summary>
    /// Arguments are written in the order the stub reads them: type, then client.
    /// </summary>
    public void CreateZippedLogFile(ZipLogType type, ICreateZipLogFileClient client) {
      int toSendSize = 9;
      toSendSize += ZipLogTypeMarshaller.SizeOf(type);
      // Each SizeOf has to match what its Encode writes, because the buffer is allocated once at
      // toSendSize.
      toSendSize += CreateZipLogFileClientMarshaller.SizeOf(client);
      ByteStream toSend = mConnectionHandler.Allocate(toSendSize);
      IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
      ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
      IntMarshaller.Encode(toSend.Writer, (int)FunctionID.SERVERSESSION_CREATE_ZIPPED_LOG_FILE, mConnectionHandler);
      ZipLogTypeMarshaller.Encode(toSend.Writer, type, mConnectionHandler);
      CreateZipLogFileClientMarshaller.Encode(toSend.Writer, client, mConnectionHandler, mBrokers);
      ByteStream reply = mConnectionHandler.Send(toSend, true);
      mConnectionHandler.Free(reply);
      GC.KeepAlive(client);
      GC.KeepAlive(this);
    }
  
    /// <summary>
    /// The order is type, error code, then client; the size sums the header and each
    /// argument.
    /// </summary>
    public void CreateZippedLogFileWithErrorCode(ZipLogType type, string errorCode, ICreateZipLogFileClient client) {
      int toSendSize = 9;
      toSendSize += ZipLogTypeMarshaller.SizeOf(type);
      // The error code string is sized by its marshaller, so its length changes the request size.
      toSendSize += StringMarshaller.SizeOf(errorCode);
      toSendSize += CreateZipLogFileClientMarshaller.SizeOf(client);
      ByteStream toSend = mConnectionHandler.Allocate(toSendSize);
      IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
      ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
      IntMarshaller.Encode(toSend.Writer, (int)FunctionID.SERVERSESSION_CREATE_ZIPPED_LOG_FILE_WITH_ERROR_CODE, mConnectionHandler);
      ZipLogTypeMarshaller.Encode(toSend.Writer, type, mConnectionHandler);
      StringMarshaller.Encode(toSend.Writer, errorCode, mConnectionHandler);
      CreateZipLogFileClientMarshaller.Encode(toSend.Writer, client, mConnectionHandler, mBrokers);
      ByteStream reply = mConnectionHandler.Send(toSend, true);
      mConnectionHandler.Free(reply);
      GC.KeepAlive(client);
      GC.KeepAlive(this);
    }
  
    /// <summary>
    /// The reply holds only the folder string.
    /// </summary>
    public string GetZippedLogDir() {
      // With no arguments the request is only the header, and the result string is read from the
      // reply.
      int toSendSize = 9;
      ByteStream toSend = mConnectionHandler.Allocate(toSendSize);
      IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
      ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
      IntMarshaller.Encode(toSend.Writer, (int)FunctionID.SERVERSESSION_GET_ZIPPED_LOG_DIR, mConnectionHandler);
      ByteStream reply = mConnectionHandler.Send(toSend, true);
      // A null reply means the connection dropped. Because a result is required, this asserts
      // instead of returning a default.
      Dus.Assert( reply != null, "The connection was lost unexpectedly during method call but 'ServerSession.GetZippedLogDir' has a return value or out params!");
      string retVal = StringMarshaller.Decode(reply.Reader, mConnectionHandler);
      mConnectionHandler.Free(reply);
      GC.KeepAlive(this);
      return retVal;
    }
  
    /// <summary>
    /// It has no arguments and the empty reply is only waited for.
    /// </summary>
    public void UnregisterClient() {
      // The request is exactly the 9-byte header.
      int toSendSize = 9;
      ByteStream toSend = mConnectionHandler.Allocate(toSendSize);
      IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
      ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
      IntMarshaller.Encode(toSend.Writer, (int)FunctionID.SERVERSESSION_UNREGISTER_CLIENT, mConnectionHandler);
      ByteStream reply = mConnectionHandler.Send(toSend, true);
      mConnectionHandler.Free(reply);
      GC.KeepAlive(this);
    }
  }
}
