using System;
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
    private readonly TestLog mLog = new TestLog();
    private readonly ILog mConnection;

    public LogConnectorTests()
    {
      LogConnector.RegisterServer(mLog);
      mConnection = LogConnector.Connect();
    }

    public void Dispose()
    {
      LogConnector.Disconnect(mConnection);
      LogConnector.UnregisterServer();
    }

    [Fact]
    public void ConnectGivesAProxyOfTheServersLog()
    {
      Assert.Equal(0, Assert.IsAssignableFrom<IProxy>(mConnection).StubId);
    }
  }

  class TestLog : ILog
  {
    public IServerSession RegisterClient(string clientName)
    {
      return null;
    }
  }
}
