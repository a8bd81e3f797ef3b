/*
 * Marshals ILoggingToDiskReplyHandler references with the roles reversed from the client
 * interfaces. The server owns the real handlers as LoggingToDiskReplyHandlerStub objects, and the
 * client holds LoggingToDiskReplyHandlerProxy objects. A handler passed in LoggingToDisk is
 * encoded on the server as a stub id, and the client decodes it into a proxy. Calling Done on that
 * proxy sends a header-only message, which the server stub turns into a Done call on the original
 * handler. As elsewhere, each end begins with one reference, and the proxy returns its total in a
 * single REMOVE_REF message when it is released or finalized.
 */
using System;
using System.IO;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Logi
{
  public static class LoggingToDiskReplyHandlerMarshaller
  {
    public static int SizeOf(ILoggingToDiskReplyHandler value)
    {
      return 4;
    }

    public static void Encode(BinaryWriter toSend, ILoggingToDiskReplyHandler loggingToDiskReplyHandler, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      // The IsServer test is inverted compared with the client marshallers, because here the
      // server owns the real handlers.
      if (ch.IsServer)
      {
        // Through brokers.Logi, the lambda supplies a LoggingToDiskReplyHandlerStub whenever the
        // connection must create one.
        IStub toWrite = ch.GetOrCreateStub(loggingToDiskReplyHandler, typeof(ILoggingToDiskReplyHandler), (key,id, handler) =>
          {
            return brokers.Logi.MakeLoggingToDiskReplyHandlerStub(key,
             id,
             handler,
             brokers,
             loggingToDiskReplyHandler);
          });
        toSend.Write(toWrite.Id);
        return;
      }

      // Only proxies exist on the client, so the id written is the server stub's own. A plain
      // object makes the cast give null, and reading StubId then throws.
      IProxy toWriteProxy = loggingToDiskReplyHandler as IProxy;
      toSend.Write(toWriteProxy.StubId);
    }

    public static ILoggingToDiskReplyHandler Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      ILoggingToDiskReplyHandler result = null;

      int stubId = data.ReadInt32();
      // The client builds, or may reuse, a proxy for the server's handler. On the server the id
      // comes back to its own stub, and the broker returns the handler inside it.
      if (!ch.IsServer)
      {
        result = ch.GetOrCreateProxy(stubId, (id, handler) =>
        {
          return brokers.Logi.MakeLoggingToDiskReplyHandlerProxy(id,
            handler,
            brokers);
        })
          as ILoggingToDiskReplyHandler;
      }
      else
      {
        IStub stub = ch.GetStub(stubId);
        result= brokers.Logi.GetLoggingToDiskReplyHandlerInstance(stub);
      }

      return result;
    }
  }

  class LoggingToDiskReplyHandlerProxy : ILoggingToDiskReplyHandler, IProxy
  {
    private ConnectionHandler mConnectionHandler;
    private readonly IInterfaceBrokers mBrokers;
    public int StubId { get; }

    /// <summary>
    /// One reference on creation, returned together with any later increases in a single
    /// REMOVE_REF.
    /// </summary>
    private int mReferenceCount = 1;
    private bool mDisposed = false;
    private byte mModuleId;

    internal LoggingToDiskReplyHandlerProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
    {
      StubId = stubId;
      mConnectionHandler = connectionHandler;
      mBrokers = brokers;
      mModuleId = mConnectionHandler.GetModuleId("logi");
    }

    ~LoggingToDiskReplyHandlerProxy()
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
      // Set before sending, so the finalizer does not release a second time.
      mDisposed = true;
      // When disconnected the message is skipped, but RemoveProxy still runs.
      if (mConnectionHandler.IsConnected)
      {
        var byteStream = mConnectionHandler.Allocate(
          + IntMarshaller.SizeOf(StubId) // stubid
          + ByteMarshaller.SizeOf(mModuleId) // moduleid
          + IntMarshaller.SizeOf((int)FunctionID.LOGGINGTODISKREPLYHANDLER__REMOVE_REF) // methodid
          + IntMarshaller.SizeOf(mReferenceCount) // amount
          );
        IntMarshaller.Encode(byteStream.Writer, StubId, mConnectionHandler);
        ByteMarshaller.Encode(byteStream.Writer, mModuleId, mConnectionHandler);
        IntMarshaller.Encode(byteStream.Writer, (int)FunctionID.LOGGINGTODISKREPLYHANDLER__REMOVE_REF, mConnectionHandler);
        // Read under the same lock as IncreaseReferenceCount. A proxy increased once reports 2,
        // and a stub holding 2 drops to 0.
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
    
    public void Done()
    {
      // Done has no parameters, so the message is only the 9-byte header of stub id, module byte
      // and method id.
      int sizeInBytes = 9; // Header
      
      var toSendStream = mConnectionHandler.Allocate(sizeInBytes);

      IntMarshaller.Encode(toSendStream.Writer, StubId, mConnectionHandler);
      ByteMarshaller.Encode(toSendStream.Writer, mModuleId, mConnectionHandler);
      IntMarshaller.Encode(toSendStream.Writer, (int)FunctionID.LOGGINGTODISKREPLYHANDLER_DONE, mConnectionHandler);

      var reply = mConnectionHandler.Send(toSendStream, true);
      mConnectionHandler.Free(reply);

      // Holds the proxy until the send returns, so the finalizer cannot release it mid-call.
      GC.KeepAlive(this);
    }
  }

  /// <summary>
  /// Server-side holder of the real reply handler, dispatching incoming messages by method id.
  /// </summary>
  class LoggingToDiskReplyHandlerStub : IStub
  {
    internal LoggingToDiskReplyHandlerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, ILoggingToDiskReplyHandler instance)
    {
      mModuleId = ch.GetModuleId("logi");
      Key = key;
      Id = id;
      mConnection = ch;
      mBrokers = brokers;
      Instance = instance;
    }

    internal ILoggingToDiskReplyHandler Instance { get; }
    public int Id { get; }
    public object Key { get; }
    public bool LogCall(int methodId)
    {
      return true;
    }

    public ByteStream Receive(ByteStream data, ConnectionHandler ch)
    {
      ByteStream result = null;
      // The stub id ahead of the module byte is not read here, and the module byte itself is
      // skipped.
      ByteMarshaller.Decode(data.Reader, ch); // skip module id
      int methodid = IntMarshaller.Decode(data.Reader, ch);

      FunctionID function = (FunctionID)methodid;
      switch (function)
      {
        // Subtracts the proxy's full count and replies with an empty stream.
        case FunctionID.LOGGINGTODISKREPLYHANDLER__REMOVE_REF:
          int amount = IntMarshaller.Decode(data.Reader, ch);
          DecreaseReferenceCountLocked(amount);
          result = ch.Allocate(0);

          ch.Free(data);
        break;
        case FunctionID.LOGGINGTODISKREPLYHANDLER_DONE:

          // The request carries no arguments for Done and is freed before the handler runs.
          ch.Free(data);
          Instance.Done();

          result = ch.Allocate(0);
          
        break;

        default:
          // An unknown id leaves result null.
          Ixvera.Proglibs.Dus.Dus.Fatal("Unsupported method: " + methodid);
          break;
      }

      return result;
    }

    public void IncreaseReferenceCount()
    {
      // No lock is taken here, unlike in the proxy.
      ++mReferenceCount;
    }

    public int DecreaseReferenceCount(int amount)
    {
      mReferenceCount -= amount;

      // Fires if more references are returned than the stub holds.
      Ixvera.Proglibs.Dus.Dus.Assert(mReferenceCount >= 0, "Negative reference count");

      return mReferenceCount;
    }

    private void DecreaseReferenceCountLocked(int amount)
    {
      // Routed through the connection, together with the interface type.
      mConnection.DecreaseStubReferenceCount(this, amount, typeof(ILoggingToDiskReplyHandler));
    }

    private int mReferenceCount = 1;
    private readonly byte mModuleId;
    private readonly ConnectionHandler mConnection;
    private readonly IInterfaceBrokers mBrokers;
  }
}
