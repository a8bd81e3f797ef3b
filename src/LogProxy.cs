/*
 * Stands in for a remote ILog on the client side. Each call writes a 9-byte header of stub id,
 * module id and function id, then the arguments, sends it and waits for the reply. It counts the
 * references it holds to the stub and returns the whole count in one remove-ref message, either
 * when ReleaseReferences is called or from the finalizer.
 */
namespace Ixvera.IFace.Logi {
  using System;
  using Ixvera.Proglibs.Dus;
  using Ixvera.Proglibs.Ipc2;
  #region [policy]
  #endregion [policy]
  internal class LogProxy : ILog, IProxy {
  
    private bool mDisposed = false;
    private ConnectionHandler mConnectionHandler;
    private readonly IInterfaceBrokers mBrokers;
    private int mReferenceCount = 1;
    private byte mModuleId;
    
    public int StubId { get; }
  
    internal LogProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers) {
      StubId = stubId;
      mConnectionHandler = connectionHandler;
      mBrokers = brokers;
      // The module id is looked up once by interface name and then written into every request
      // header.
      mModuleId = mConnectionHandler.GetModuleId("logi");
    }
    
    /// <summary>
    /// Exceptions are swallowed here because an exception escaping a finalizer would end the
    /// process, and the connection may already be closed.
    /// </summary>
    ~LogProxy() {
      try {
        if (!mDisposed) {
          ReleaseReferences();
        }
      } catch (Exception) { }
    }
  
    /// <summary>
    /// Message of 13 bytes: the 9-byte header plus the reference count. When disconnected, only
    /// the local proxy entry is dropped.
    /// </summary>
    public void ReleaseReferences() {
      // This is set first so the finalizer does not send a second release after an explicit call.
      mDisposed = true;
      if (mConnectionHandler.IsConnected) {
        ByteStream toSend = mConnectionHandler.Allocate(13);
        IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
        ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
        IntMarshaller.Encode(toSend.Writer, (int)FunctionID.LOG__REMOVE_REF, mConnectionHandler);
        lock (this) {
          // The full count is sent so the stub drops all of these references in one message. The
          // lock reads the count consistently with concurrent IncreaseReferenceCount calls.
          IntMarshaller.Encode(toSend.Writer, mReferenceCount, mConnectionHandler);
        }
        ByteStream reply = mConnectionHandler.Send(toSend, true);
        mConnectionHandler.Free(reply);
      }
      mConnectionHandler.RemoveProxy(StubId);
    }
  
    public void IncreaseReferenceCount() {
      lock (this) {
        mReferenceCount++;
      }
    }
  
    public ConnectionHandler GetConnectionHandler() {
      return mConnectionHandler;
    }
  
    /// <summary>
    /// The size is the 9-byte header plus the encoded name.
    /// </summary>
    public IServerSession RegisterClient(string clientName) {
      int toSendSize = 9;
      toSendSize += StringMarshaller.SizeOf(clientName);
      ByteStream toSend = mConnectionHandler.Allocate(toSendSize);
      IntMarshaller.Encode(toSend.Writer, StubId, mConnectionHandler);
      ByteMarshaller.Encode(toSend.Writer, mModuleId, mConnectionHandler);
      IntMarshaller.Encode(toSend.Writer, (int)FunctionID.LOG_REGISTER_CLIENT, mConnectionHandler);
      StringMarshaller.Encode(toSend.Writer, clientName, mConnectionHandler);
      ByteStream reply = mConnectionHandler.Send(toSend, true);
      Dus.Assert( reply != null, "The connection was lost unexpectedly during method call but 'Log.RegisterClient' has a return value or out params!");
      IServerSession retVal = ServerSessionMarshaller.Decode(reply.Reader, mConnectionHandler, mBrokers);
      mConnectionHandler.Free(reply);
      GC.KeepAlive(this);
      return retVal;
    }
  }
}
