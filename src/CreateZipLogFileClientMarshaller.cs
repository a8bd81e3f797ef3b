/*
 * Carries ICreateZipLogFileClient callbacks over the Ipc2 connection by sending only a 4-byte stub
 * id. On the client, Encode registers the local object as a CreateZipLogFileClientStub and writes
 * that stub's id. On the server, Decode turns the id into a CreateZipLogFileClientProxy. A
 * ZippedLogfileCreated call on that proxy is packed as stub id, module byte, method id and file
 * name, and sent back to the client, where the stub's Receive unpacks it and calls the real
 * object. Proxy and stub each start with a reference count of one, and the proxy returns its whole
 * count in one REMOVE_REF message when it is released or finalized.
 */
using System;
using System.IO;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Logi
{
  public static class CreateZipLogFileClientMarshaller
  {
    /// <summary>
    /// Always 4, because Encode writes the id as one Int32; the value passed in, null included, is
    /// never looked at.
    /// </summary>
    public static int SizeOf(ICreateZipLogFileClient value)
    {
      return 4;
    }

    public static void Encode(BinaryWriter toSend, ICreateZipLogFileClient createZipLogFileClient, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      // The real object lives on the client, so the client publishes it as a stub and sends that
      // stub's id. The server can only hold proxies, so it sends back the id its proxy already
      // stands for.
      if (!ch.IsServer)
      {
        // The lambda lets the connection build the stub through brokers.Logi when it needs a new
        // one.
        IStub toWrite = ch.GetOrCreateStub(createZipLogFileClient, typeof(ICreateZipLogFileClient), (key,id, handler) =>
          {
            return brokers.Logi.MakeCreateZipLogFileClientStub(key,
             id,
             handler,
             brokers,
             createZipLogFileClient);
          });
        toSend.Write(toWrite.Id);
        return;
      }

      // On the server the value is expected to be a proxy. Any other object makes the as-cast give
      // null, and reading StubId then throws NullReferenceException.
      IProxy toWriteProxy = createZipLogFileClient as IProxy;
      toSend.Write(toWriteProxy.StubId);
    }

    public static ICreateZipLogFileClient Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      ICreateZipLogFileClient result = null;

      // The id is read before branching, so both sides consume 4 bytes, matching SizeOf.
      int stubId = data.ReadInt32();
      // The server wraps the client's id in a proxy, which the connection may reuse for that id.
      // The client gets back the id of one of its own stubs and resolves it to the original
      // instance through the broker.
      if (ch.IsServer)
      {
        result = ch.GetOrCreateProxy(stubId, (id, handler) =>
        {
          return brokers.Logi.MakeCreateZipLogFileClientProxy(id,
            handler,
            brokers);
        })
          as ICreateZipLogFileClient;
      }
      else
      {
        IStub stub = ch.GetStub(stubId);
        result= brokers.Logi.GetCreateZipLogFileClientInstance(stub);
      }

      return result;
    }
  }

  class CreateZipLogFileClientProxy : ICreateZipLogFileClient, IProxy
  {
    private ConnectionHandler mConnectionHandler;
    private readonly IInterfaceBrokers mBrokers;
    public int StubId { get; }

    /// <summary>
    /// Starts at one for the reference the proxy was created with. ReleaseReferences hands the
    /// whole count back at once.
    /// </summary>
    private int mReferenceCount = 1;
    /// <summary>
    /// Set first in ReleaseReferences, so after an explicit release the finalizer skips a second
    /// one.
    /// </summary>
    private bool mDisposed = false;
    private byte mModuleId;

    internal CreateZipLogFileClientProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
    {
      StubId = stubId;
      mConnectionHandler = connectionHandler;
      mBrokers = brokers;
      // Resolved once per proxy and written as the second field of every message.
      mModuleId = mConnectionHandler.GetModuleId("logi");
    }

    ~CreateZipLogFileClientProxy()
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
      mDisposed = true;
      // When disconnected no message is sent, but the proxy is still removed from the connection's
      // table at the end.
      if (mConnectionHandler.IsConnected)
      {
        var byteStream = mConnectionHandler.Allocate(
          + IntMarshaller.SizeOf(StubId) // stubid
          + ByteMarshaller.SizeOf(mModuleId) // moduleid
          + IntMarshaller.SizeOf((int)FunctionID.CREATEZIPLOGFILECLIENT__REMOVE_REF) // methodid
          + IntMarshaller.SizeOf(mReferenceCount) // amount
          );
        IntMarshaller.Encode(byteStream.Writer, StubId, mConnectionHandler);
        ByteMarshaller.Encode(byteStream.Writer, mModuleId, mConnectionHandler);
        IntMarshaller.Encode(byteStream.Writer, (int)FunctionID.CREATEZIPLOGFILECLIENT__REMOVE_REF, mConnectionHandler);
        // The lock pairs with IncreaseReferenceCount so the count is not read mid-update. Example:
        // a proxy increased twice holds 3 and sends 3, which brings a stub at 3 down to 0.
        lock(this)
        {
          IntMarshaller.Encode(byteStream.Writer, mReferenceCount, mConnectionHandler);
        }

        // The reply carries nothing used here, so it is freed at once.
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
    
    public void ZippedLogfileCreated(string zipLogFileName)
    {
      // The 9 covers the stub id, module byte and method id written below. The string's own size
      // is added after it.
      int sizeInBytes = 9; // Header
      sizeInBytes += StringMarshaller.SizeOf(zipLogFileName); // Param: ZipLogFileName
      
      var toSendStream = mConnectionHandler.Allocate(sizeInBytes);

      IntMarshaller.Encode(toSendStream.Writer, StubId, mConnectionHandler);
      ByteMarshaller.Encode(toSendStream.Writer, mModuleId, mConnectionHandler);
      IntMarshaller.Encode(toSendStream.Writer, (int)FunctionID.CREATEZIPLOGFILECLIENT_ZIPPED_LOGFILE_CREATED, mConnectionHandler);
      StringMarshaller.Encode(toSendStream.Writer, zipLogFileName, mConnectionHandler);

      var reply = mConnectionHandler.Send(toSendStream, true);
      mConnectionHandler.Free(reply);

      // Keeps the proxy reachable until the send finishes, so the finalizer cannot release its
      // references while the call is in flight.
      GC.KeepAlive(this);
    }
  }

  /// <summary>
  /// Client-side receiver that owns the real ICreateZipLogFileClient and dispatches incoming
  /// messages to it by method id.
  /// </summary>
  class CreateZipLogFileClientStub : IStub
  {
    internal CreateZipLogFileClientStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, ICreateZipLogFileClient instance)
    {
      mModuleId = ch.GetModuleId("logi");
      Key = key;
      Id = id;
      mConnection = ch;
      mBrokers = brokers;
      Instance = instance;
    }

    internal ICreateZipLogFileClient Instance { get; }
    public int Id { get; }
    public object Key { get; }
    public bool LogCall(int methodId)
    {
      return true;
    }

    public ByteStream Receive(ByteStream data, ConnectionHandler ch)
    {
      ByteStream result = null;
      // The leading stub id is not read here; the reader starts at the module byte, which is read
      // and discarded.
      ByteMarshaller.Decode(data.Reader, ch); // skip module id
      int methodid = IntMarshaller.Decode(data.Reader, ch);

      FunctionID function = (FunctionID)methodid;
      switch (function)
      {
        // The amount is the proxy's total count and may be more than one. The empty reply
        // acknowledges it.
        case FunctionID.CREATEZIPLOGFILECLIENT__REMOVE_REF:
          int amount = IntMarshaller.Decode(data.Reader, ch);
          DecreaseReferenceCountLocked(amount);
          result = ch.Allocate(0);

          ch.Free(data);
        break;
        case FunctionID.CREATEZIPLOGFILECLIENT_ZIPPED_LOGFILE_CREATED:
          // The name is decoded before data is freed. The real object is called only after the
          // request buffer has been released.
          string zipLogFileName = StringMarshaller.Decode(data.Reader, ch);

          ch.Free(data);
          Instance.ZippedLogfileCreated(zipLogFileName);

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
      // Unlike the proxy's counter, this one is changed without a lock.
      ++mReferenceCount;
    }

    public int DecreaseReferenceCount(int amount)
    {
      mReferenceCount -= amount;

      // Fires when a proxy returns more references than the stub holds.
      Ixvera.Proglibs.Dus.Dus.Assert(mReferenceCount >= 0, "Negative reference count");

      return mReferenceCount;
    }

    private void DecreaseReferenceCountLocked(int amount)
    {
      // Goes through the connection handler, passing the interface type, instead of calling
      // DecreaseReferenceCount directly.
      mConnection.DecreaseStubReferenceCount(this, amount, typeof(ICreateZipLogFileClient));
    }

    private int mReferenceCount = 1;
    private readonly byte mModuleId;
    private readonly ConnectionHandler mConnection;
    private readonly IInterfaceBrokers mBrokers;
  }
}
