/*
 * Lets the server call ILoggingClient objects that live in a client process. The client encodes
 * its object as a LoggingClientStub id, and the server decodes that id into a LoggingClientProxy.
 * The proxy's LoggingToDisk sends stub id, module byte, method id and an
 * ILoggingToDiskReplyHandler reference. The reply handler travels the opposite way: the server
 * registers it as a stub, and the client's LoggingClientStub decodes it into a proxy before
 * calling the real client, so Done can later be sent back to the server. Reference counts start at
 * one on both ends, and the proxy returns its built-up count in one REMOVE_REF message.
 */
using System;
using System.IO;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Logi
{
  public static class LoggingClientMarshaller
  {
    /// <summary>
    /// Fixed at 4: only the stub id goes on the wire, so the value itself is never examined.
    /// </summary>
    public static int SizeOf(ILoggingClient value)
    {
      return 4;
    }

    public static void Encode(BinaryWriter toSend, ILoggingClient loggingClient, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      // On the client the object is local and is published as a stub. On the server it can only be
      // a proxy, and its StubId is echoed back.
      if (!ch.IsServer)
      {
        // The lambda lets the connection build a LoggingClientStub through brokers.Logi when it
        // has none to use.
        IStub toWrite = ch.GetOrCreateStub(loggingClient, typeof(ILoggingClient), (key,id, handler) =>
          {
            return brokers.Logi.MakeLoggingClientStub(key,
             id,
             handler,
             brokers,
             loggingClient);
          });
        toSend.Write(toWrite.Id);
        return;
      }

      // Any object that is not a proxy makes the as-cast give null, and reading StubId then throws
      // NullReferenceException.
      IProxy toWriteProxy = loggingClient as IProxy;
      toSend.Write(toWriteProxy.StubId);
    }

    public static ILoggingClient Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      ILoggingClient result = null;

      // Both branches share this 4-byte read, which matches SizeOf.
      int stubId = data.ReadInt32();
      // The server wraps the client's id in a proxy. On the client the id names one of its own
      // stubs, and the broker hands back the object inside it.
      if (ch.IsServer)
      {
        result = ch.GetOrCreateProxy(stubId, (id, handler) =>
        {
          return brokers.Logi.MakeLoggingClientProxy(id,
            handler,
            brokers);
        })
          as ILoggingClient;
      }
      else
      {
        IStub stub = ch.GetStub(stubId);
        result= brokers.Logi.GetLoggingClientInstance(stub);
      }

      return result;
    }
  }

  class LoggingClientProxy : ILoggingClient, IProxy
  {
    private ConnectionHandler mConnectionHandler;
    private readonly IInterfaceBrokers mBrokers;
    public int StubId { get; }

    /// <summary>
    /// One reference on creation. IncreaseReferenceCount adds more, and ReleaseReferences sends the
    /// total.
    /// </summary>
    private int mReferenceCount = 1;
    private bool mDisposed = false;
    private byte mModuleId;

    internal LoggingClientProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
    {
      StubId = stubId;
      mConnectionHandler = connectionHandler;
      mBrokers = brokers;
      mModuleId = mConnectionHandler.GetModuleId("logi");
    }

    ~LoggingClientProxy()
    {
      // Destructors are NOT deterministic and will be called by the finalizer, an extremely separate thread.
      // attempting to KeepAlive() here would be futile -- we are instructed NOT to touch other domain objects.
      // The only thing this object is capable of doing is calling ReleaseReferences();
      try
      {
        if (!mDisposed)
        {
          ReleaseReferences();
        }
      }
      catch
      {
        // Silencing these errors.  Unsure how to preserve them.
      }
    }

    public void ReleaseReferences()
    {
      // Marked first so that a later finalizer run does not repeat the release.
      mDisposed = true;
      // Without a connection the remote count cannot be returned, yet the proxy is still removed
      // locally at the end.
      if (mConnectionHandler.IsConnected)
      {
        var byteStream = mConnectionHandler.Allocate(
          + IntMarshaller.SizeOf(StubId) // stubid
          + ByteMarshaller.SizeOf(mModuleId) // moduleid
          + IntMarshaller.SizeOf((int)FunctionID.LOGGINGCLIENT__REMOVE_REF) // methodid
          + IntMarshaller.SizeOf(mReferenceCount) // amount
          );
        IntMarshaller.Encode(byteStream.Writer, StubId, mConnectionHandler);
        ByteMarshaller.Encode(byteStream.Writer, mModuleId, mConnectionHandler);
        IntMarshaller.Encode(byteStream.Writer, (int)FunctionID.LOGGINGCLIENT__REMOVE_REF, mConnectionHandler);
        // Guards the read against a concurrent IncreaseReferenceCount. For example, after one
        // increase the message carries 2.
        lock(this)
        {
          IntMarshaller.Encode(byteStream.Writer, mReferenceCount, mConnectionHandler);
        }

        var replyStream = mConnectionHandler.Send(byteStream, true);
        mConnectionHandler.Free(replyStream);
      }
      mConnectionHandler.RemoveProxy(StubId);
    }

    public void IncreaseReferenceCount()
    {
      lock(this)
      {
        ++mReferenceCount;
      }
    }
    
    public void LoggingToDisk(ILoggingToDiskReplyHandler replyHandler)
    {
      // The 9 header bytes hold the stub id, module byte and method id. The handler adds its own
      // id size.
      int sizeInBytes = 9; // Header
      sizeInBytes += LoggingToDiskReplyHandlerMarshaller.SizeOf(replyHandler); // Param: ReplyHandler
      
      var toSendStream = mConnectionHandler.Allocate(sizeInBytes);

      IntMarshaller.Encode(toSendStream.Writer, StubId, mConnectionHandler);
      ByteMarshaller.Encode(toSendStream.Writer, mModuleId, mConnectionHandler);
      IntMarshaller.Encode(toSendStream.Writer, (int)FunctionID.LOGGINGCLIENT_LOGGING_TO_DISK, mConnectionHandler);
      // On the server this registers replyHandler as a stub, so the client can later call Done on
      // it.
      LoggingToDiskReplyHandlerMarshaller.Encode(toSendStream.Writer, replyHandler, mConnectionHandler, mBrokers);

      var reply = mConnectionHandler.Send(toSendStream, true);
      mConnectionHandler.Free(reply);

      // Keeps the local handler reachable until the send has returned.
      GC.KeepAlive(replyHandler);

      GC.KeepAlive(this);
    }
  }

  /// <summary>
  /// Client-side owner of the real ILoggingClient; Receive decodes each message and calls that
  /// object.
  /// </summary>
  class LoggingClientStub : IStub
  {
    internal LoggingClientStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, ILoggingClient instance)
    {
      mModuleId = ch.GetModuleId("logi");
      Key = key;
      Id = id;
      mConnection = ch;
      mBrokers = brokers;
      Instance = instance;
    }

    internal ILoggingClient Instance { get; }
    public int Id { get; }
    public object Key { get; }
    public bool LogCall(int methodId)
    {
      return true;
    }

    public ByteStream Receive(ByteStream data, ConnectionHandler ch)
    {
      ByteStream result = null;
      // The leading stub id is not read here. The first field read is the module byte, which is
      // discarded.
      ByteMarshaller.Decode(data.Reader, ch); // skip module id
      int methodid = IntMarshaller.Decode(data.Reader, ch);

      FunctionID function = (FunctionID)methodid;
      switch (function)
      {
        // The amount is whatever count the proxy had built up, not necessarily one. An empty reply
        // acknowledges it.
        case FunctionID.LOGGINGCLIENT__REMOVE_REF:
          int amount = IntMarshaller.Decode(data.Reader, ch);
          DecreaseReferenceCountLocked(amount);
          result = ch.Allocate(0);

          ch.Free(data);
        break;
        case FunctionID.LOGGINGCLIENT_LOGGING_TO_DISK:
          // On the client this yields a LoggingToDiskReplyHandlerProxy that points back at the
          // server's stub.
          ILoggingToDiskReplyHandler replyHandler = LoggingToDiskReplyHandlerMarshaller.Decode(data.Reader, ch, mBrokers);

          ch.Free(data);
          // The request buffer is freed before the call, so only the decoded handler is carried
          // into it.
          Instance.LoggingToDisk(replyHandler);

          result = ch.Allocate(0);
          
        break;

        default:
          // An unsupported id leaves result null.
          Ixvera.Proglibs.Dus.Dus.Fatal("Unsupported method: " + methodid);
          break;
      }

      return result;
    }

    public void IncreaseReferenceCount()
    {
      // Unlike the proxy's counter, this one is changed without a lock.
      ++mReferenceCount;
    }

    public int DecreaseReferenceCount(int amount)
    {
      mReferenceCount -= amount;

      // Fires when a proxy sends back more references than the stub holds.
      Ixvera.Proglibs.Dus.Dus.Assert(mReferenceCount >= 0, "Negative reference count");

      return mReferenceCount;
    }

    private void DecreaseReferenceCountLocked(int amount)
    {
      // Delegates to the connection, passing the interface type, instead of calling
      // DecreaseReferenceCount itself.
      mConnection.DecreaseStubReferenceCount(this, amount, typeof(ILoggingClient));
    }

    private int mReferenceCount = 1;
    private readonly byte mModuleId;
    private readonly ConnectionHandler mConnection;
    private readonly IInterfaceBrokers mBrokers;
  }
}
