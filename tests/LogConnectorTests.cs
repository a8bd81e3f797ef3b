/*
 * Tests that calls made through a connected ILog reach the served objects and that callbacks find
 * their way back. Each LogConnectorTests instance serves a fresh TestLog and connects to it in its
 * constructor, and Dispose tears this down in reverse order. TestSession records every argument it
 * receives and calls the zip client back before returning, so the tests can check both ends once a
 * call returns. InterfaceBrokerTests passes recording brokers to each side and checks which
 * proxies and stubs each side made, in order.
 */
using System;
using System.Collections.Generic;
using Ixvera.IFace.Logi;
using Ixvera.Proglibs.Ipc2;
using Xunit;

// Each test registers the one static server, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixvera.IFace.Logi.Tests
{
  /// <summary>
  /// Each test serves its own ILog through LogConnector and connects to it over TCP from this
  /// process, as a caller does.
  /// </summary>
  public class LogConnectorTests : IDisposable
  {
    /// <summary>
    /// xUnit builds a new instance for each test, so every test sees a TestLog with nothing
    /// recorded.
    /// </summary>
    private readonly TestLog mLog = new TestLog();
    private readonly ILog mConnection;

    public LogConnectorTests()
    {
      // The server must be listening before Connect, and Connect is given no host.
      LogConnector.RegisterServer(mLog);
      mConnection = LogConnector.Connect();
    }

    public void Dispose()
    {
      // Disconnects before unregistering, so the server is not closing a connection the client
      // still uses.
      LogConnector.Disconnect(mConnection);
      LogConnector.UnregisterServer();
    }

    [Fact]
    public void ConnectGivesAProxyOfTheServersLog()
    {
      // Accept makes the root stub first and stub ids start at 0, so the proxy returned by Connect
      // must point at stub 0.
      Assert.Equal(0, Assert.IsAssignableFrom<IProxy>(mConnection).StubId);
    }

    [Fact]
    public void RegisterClientGivesAProxyOfTheServersSession()
    {
      IServerSession session = mConnection.RegisterClient("alice");

      Assert.Equal("alice", mLog.ClientName);
      Assert.IsAssignableFrom<IProxy>(session);
    }

    [Fact]
    public void GetZippedLogDirReturnsTheServersFolder()
    {
      Assert.Equal("dir", mConnection.RegisterClient("alice").GetZippedLogDir());
    }

    [Fact]
    public void DoneCalledInsideLoggingToDiskReachesTheServersHandler()
    {
      var client = new TestClient();
      mConnection.RegisterClient("alice").RegisterLoggingClient(client);
      // Here the TestClient plays the server's reply handler, not a logging client.
      var handler = new TestClient();

      Assert.IsAssignableFrom<IProxy>(mLog.Session.LoggingClient);
      // Called on the server's proxy from the test thread. It carries handler to the client as a
      // stub, and the client's TestClient calls Done on a proxy of it.
      mLog.Session.LoggingClient.LoggingToDisk(handler);

      Assert.IsAssignableFrom<IProxy>(client.ReplyHandler);
      // Already true when LoggingToDisk returns, because the nested Done call is answered before
      // the outer reply is sent.
      Assert.True(handler.Done);
    }

    [Fact]
    public void CreateZippedLogFileCallsBackBeforeItReturns()
    {
      var client = new TestClient();
      mConnection.RegisterClient("alice").CreateZippedLogFile(ZipLogType.Full, client);

      Assert.Equal(ZipLogType.Full, mLog.Session.Type);
      Assert.IsAssignableFrom<IProxy>(mLog.Session.ZipClient);
      // TestSession turns the call without an error code into an empty error code, hence the
      // trailing dash.
      Assert.Equal("alice-Full-", client.ZipLogFileName);
    }

    [Theory]
    [InlineData("E42")]
    [InlineData(null)]
    public void CreateZippedLogFileWithErrorCodeSendsTheErrorCode(string errorCode)
    {
      var client = new TestClient();
      mConnection.RegisterClient("alice").CreateZippedLogFileWithErrorCode(ZipLogType.FunctionalLogging, errorCode, client);

      Assert.Equal(ZipLogType.FunctionalLogging, mLog.Session.Type);
      Assert.Equal(errorCode, mLog.Session.ErrorCode);
      // For null, concatenation adds nothing, giving alice-FunctionalLogging-.
      Assert.Equal("alice-FunctionalLogging-" + errorCode, client.ZipLogFileName);
    }

    [Fact]
    public void UnregisterClientReachesTheServersSession()
    {
      mConnection.RegisterClient("alice").UnregisterClient();

      Assert.True(mLog.Session.Unregistered);
    }

    [Fact]
    public void ReleasingAllReferencesRemovesTheServersStub()
    {
      IServerSession first = mConnection.RegisterClient("alice");
      // The server returns the same stub for the same session, and the client finds its live proxy
      // for that id, so both calls yield one object.
      Assert.Same(first, mConnection.RegisterClient("alice"));
      int stubId = ((IProxy)first).StubId;

      ((IProxy)first).ReleaseReferences();

      // Once the stub is gone, the next request makes a new stub with the next id, for example 2
      // after root 0 and session 1. A stub still held would return the old id.
      Assert.NotEqual(stubId, ((IProxy)mConnection.RegisterClient("alice")).StubId);
    }

    [Fact]
    public void ACallWithAResultFailsWhenTheConnectionIsLost()
    {
      // Closes the server's connections, so the client's pending and later calls get a null reply,
      // which the test expects to surface as InvalidOperationException.
      LogConnector.UnregisterServer();

      Assert.Throws<InvalidOperationException>(() => mConnection.RegisterClient("alice"));
    }
  }

  public class InterfaceBrokerTests
  {
    [Fact]
    public void TheCallersBrokersMakeTheProxiesAndStubs()
    {
      var serverBrokers = new TestBrokers();
      var clientBrokers = new TestBrokers();
      LogConnector.RegisterServerUsingBrokers(new TestLog(), serverBrokers);
      try
      {
        ILog connection = LogConnector.ConnectUsingBrokers(clientBrokers);
        connection.RegisterClient("alice").RegisterLoggingClient(new TestClient());
        LogConnector.Disconnect(connection);
      }
      finally
      {
        LogConnector.UnregisterServer();
      }

      // Order follows the calls: the log stub at accept, the session stub at RegisterClient, the
      // logging client proxy at RegisterLoggingClient. The client side mirrors this.
      Assert.Equal(new[] { "LogStub", "ServerSessionStub", "LoggingClientProxy" }, serverBrokers.Logi.Made);
      Assert.Equal(new[] { "LogProxy", "ServerSessionProxy", "LoggingClientStub" }, clientBrokers.Logi.Made);
    }
  }

  class TestBrokers : IInterfaceBrokers
  {
    public TestBroker Logi { get; } = new TestBroker();
    /// <summary>
    /// Returns the same TestBroker, so the test can read Made after use.
    /// </summary>
    InterfaceBroker IInterfaceBrokers.Logi => Logi;
  }

  class TestBroker : InterfaceBroker
  {
    public readonly List<string> Made = new List<string>();

    public override IProxy MakeLogProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      Made.Add("LogProxy");
      return base.MakeLogProxy(id, ch, brokers);
    }

    public override IStub MakeLogStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, ILog instance)
    {
      Made.Add("LogStub");
      return base.MakeLogStub(key, id, ch, brokers, instance);
    }

    public override IProxy MakeServerSessionProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      Made.Add("ServerSessionProxy");
      return base.MakeServerSessionProxy(id, ch, brokers);
    }

    public override IStub MakeServerSessionStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IServerSession instance)
    {
      Made.Add("ServerSessionStub");
      return base.MakeServerSessionStub(key, id, ch, brokers, instance);
    }

    public override IProxy MakeLoggingClientProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      Made.Add("LoggingClientProxy");
      return base.MakeLoggingClientProxy(id, ch, brokers);
    }

    public override IStub MakeLoggingClientStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, ILoggingClient instance)
    {
      Made.Add("LoggingClientStub");
      return base.MakeLoggingClientStub(key, id, ch, brokers, instance);
    }
  }

  class TestLog : ILog
  {
    public readonly TestSession Session = new TestSession();
    public string ClientName;

    public IServerSession RegisterClient(string clientName)
    {
      ClientName = clientName;
      return Session;
    }
  }

  /// <summary>
  /// The server's session: it keeps what it gets and calls back the zip client before it returns.
  /// </summary>
  class TestSession : IServerSession
  {
    public ILoggingClient LoggingClient;
    public ICreateZipLogFileClient ZipClient;
    public ZipLogType Type;
    public string ErrorCode;
    public bool Unregistered;

    public void RegisterLoggingClient(ILoggingClient client)
    {
      LoggingClient = client;
    }

    public void CreateZippedLogFile(ZipLogType type, ICreateZipLogFileClient client)
    {
      // Passes an empty string rather than null, which the file name assertion at the zip test
      // relies on.
      CreateZippedLogFileWithErrorCode(type, "", client);
    }

    public void CreateZippedLogFileWithErrorCode(ZipLogType type, string errorCode, ICreateZipLogFileClient client)
    {
      Type = type;
      ErrorCode = errorCode;
      ZipClient = client;
      // Calls back before returning, so the client sees the name as soon as its request completes.
      client.ZippedLogfileCreated("alice-" + type + "-" + errorCode);
    }

    public string GetZippedLogDir()
    {
      return "dir";
    }

    public void UnregisterClient()
    {
      Unregistered = true;
    }
  }

  /// <summary>
  /// The client's callbacks, and the server's reply handler.
  /// </summary>
  class TestClient : ILoggingClient, ICreateZipLogFileClient, ILoggingToDiskReplyHandler
  {
    public ILoggingToDiskReplyHandler ReplyHandler;
    public string ZipLogFileName;
    public bool Done;

    public void LoggingToDisk(ILoggingToDiskReplyHandler replyHandler)
    {
      ReplyHandler = replyHandler;
      replyHandler.Done();
    }

    public void ZippedLogfileCreated(string zipLogFileName)
    {
      ZipLogFileName = zipLogFileName;
    }

    /// <summary>
    /// Implemented explicitly because a method named Done could not sit beside the field of the
    /// same name.
    /// </summary>
    void ILoggingToDiskReplyHandler.Done()
    {
      Done = true;
    }
  }
}
