// Stand-in for the maker's IPC runtime (Ixvera.Proglibs.Ipc2): one end of one TCP connection, only
// as far as the logi module calls it.
namespace Ixvera.Proglibs.Ipc2 {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Net.Sockets;
  using System.Threading;
  using System.Threading.Tasks;
  /// <summary>
  /// A message goes as its call id (4), a reply flag (1), its length (4) and its bytes; a
  /// request's bytes start with the id of the stub it is for. One reader thread reads every
  /// message: a reply goes to the caller that waits for its call id, and a request runs on a
  /// thread of its own, so that a call made from inside a callback does not deadlock.
  /// </summary>
  public class ConnectionHandler {
    private readonly TcpClient mClient;
    private readonly BinaryReader mReader;
    private readonly BinaryWriter mWriter;
    private readonly List<string> mReferencedInterfaces;
    private readonly Dictionary<int, TaskCompletionSource<ByteStream>> mCalls = new Dictionary<int, TaskCompletionSource<ByteStream>>();
    private readonly Dictionary<int, IStub> mStubs = new Dictionary<int, IStub>();
    private readonly Dictionary<(object, Type), IStub> mStubsByKey = new Dictionary<(object, Type), IStub>();
    /// <summary>
    /// Held weakly, so that a proxy nobody uses is collected and its finalizer releases its
    /// remote references.
    /// </summary>
    private readonly Dictionary<int, WeakReference<IProxy>> mProxies = new Dictionary<int, WeakReference<IProxy>>();
    private int mLastCallId;
    private int mNextStubId;

    internal ConnectionHandler(TcpClient client, bool isServer, List<string> referencedInterfaces) {
      mClient = client;
      mClient.NoDelay = true;
      mReader = new BinaryReader(client.GetStream());
      mWriter = new BinaryWriter(new BufferedStream(client.GetStream()));
      mReferencedInterfaces = referencedInterfaces;
      IsServer = isServer;
      IsConnected = true;
    }

    public bool IsServer { get; }
    public bool IsConnected { get; private set; }

    public byte GetModuleId(string name) {
      return (byte)mReferencedInterfaces.IndexOf(name);
    }

    public ByteStream Allocate(int size) {
      return new ByteStream(new MemoryStream(size));
    }

    public void Free(ByteStream stream) {
      stream?.Reader.Dispose();
    }

    /// <summary>
    /// Sends a request and blocks until its reply, which comes back ready to read. Returns null
    /// when the connection is lost.
    /// </summary>
    public ByteStream Send(ByteStream toSend, bool waitForReply) {
      var call = new TaskCompletionSource<ByteStream>(TaskCreationOptions.RunContinuationsAsynchronously);
      int callId;
      lock (mCalls) {
        if (!IsConnected) {
          return null;
        }
        callId = ++mLastCallId;
        mCalls.Add(callId, call);
      }
      Write(callId, false, toSend);
      return call.Task.Result;
    }

    public IStub GetOrCreateStub(object key, Type type, Func<object, int, ConnectionHandler, IStub> factory) {
      lock (mStubs) {
        if (mStubsByKey.TryGetValue((key, type), out IStub stub)) {
          stub.IncreaseReferenceCount();
        } else {
          stub = factory(key, mNextStubId++, this);
          mStubs.Add(stub.Id, stub);
          mStubsByKey.Add((key, type), stub);
        }
        return stub;
      }
    }

    public IStub GetStub(int id) {
      lock (mStubs) {
        return mStubs[id];
      }
    }

    public void DecreaseStubReferenceCount(IStub stub, int amount, Type type) {
      lock (mStubs) {
        if (stub.DecreaseReferenceCount(amount) == 0) {
          mStubs.Remove(stub.Id);
          mStubsByKey.Remove((stub.Key, type));
        }
      }
    }

    public IProxy GetOrCreateProxy(int id, Func<int, ConnectionHandler, IProxy> factory) {
      lock (mProxies) {
        if (mProxies.TryGetValue(id, out WeakReference<IProxy> held) && held.TryGetTarget(out IProxy proxy)) {
          proxy.IncreaseReferenceCount();
        } else {
          proxy = factory(id, this);
          mProxies[id] = new WeakReference<IProxy>(proxy);
        }
        return proxy;
      }
    }

    public void RemoveProxy(int id) {
      lock (mProxies) {
        mProxies.Remove(id);
      }
    }

    internal void Start() {
      StartThread(ReadMessages);
    }

    /// <summary>
    /// Ends the connection; every caller still waiting gets null.
    /// </summary>
    internal void Close() {
      TaskCompletionSource<ByteStream>[] calls;
      lock (mCalls) {
        if (!IsConnected) {
          return;
        }
        IsConnected = false;
        calls = mCalls.Values.ToArray();
        mCalls.Clear();
      }
      mClient.Close();
      foreach (var call in calls) {
        call.SetResult(null);
      }
    }

    internal static void StartThread(ThreadStart work) {
      new Thread(work) { IsBackground = true }.Start();
    }

    private void ReadMessages() {
      try {
        while (true) {
          int callId = mReader.ReadInt32();
          bool isReply = mReader.ReadBoolean();
          var data = new ByteStream(new MemoryStream(mReader.ReadBytes(mReader.ReadInt32())));
          if (!isReply) {
            StartThread(() => Serve(callId, data));
            continue;
          }
          TaskCompletionSource<ByteStream> call;
          lock (mCalls) {
            mCalls.Remove(callId, out call);
          }
          call.SetResult(data);
        }
      } catch (Exception e) when (e is IOException || e is ObjectDisposedException) {
        Close();
      }
    }

    /// <summary>
    /// Runs one request on its stub and sends back what the stub returns. A request that fails
    /// cannot be answered, so the connection is closed and the caller's Send returns null.
    /// </summary>
    private void Serve(int callId, ByteStream data) {
      ByteStream reply;
      try {
        reply = GetStub(IntMarshaller.Decode(data.Reader, this)).Receive(data, this);
      } catch (Exception) {
        Close();
        return;
      }
      Write(callId, true, reply);
    }

    private void Write(int callId, bool isReply, ByteStream message) {
      byte[] bytes = message.ToArray();
      Free(message);
      try {
        lock (mWriter) {
          mWriter.Write(callId);
          mWriter.Write(isReply);
          mWriter.Write(bytes.Length);
          mWriter.Write(bytes);
          mWriter.Flush();
        }
      } catch (Exception e) when (e is IOException || e is ObjectDisposedException) {
        Close();
      }
    }
  }
}
