/*
 * Runs one of two modes chosen by the arguments: a server that publishes a Log through
 * LogConnector until Enter is pressed, or a client that connects, registers a name and asks for a
 * zipped log package. On the server, Log hands out one Session per client name. Each Session keeps
 * the logging clients registered with it. When a package is requested, it asks each of them to
 * write its logs and waits on a ReplyHandler until Done or a timeout. It then writes a zip with
 * one entry and calls the requester back with the zip's path before the request returns.
 */
namespace Ixvera.IFace.Logi.Example {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.IO.Compression;
  using System.Threading;
  /// <summary>
  /// serve [zipDir]: serves an ILog until Enter is pressed.
  /// client NAME TYPE [ERRORCODE] [HOST]: registers NAME and asks for a zipped log package.
  /// </summary>
  public static class Program {
    public static int Main(string[] args) {
      if (args.Length >= 1 && args[0] == "serve") {
        // With no second argument the zips go to a logi-zips folder under the system temp path.
        Serve(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "logi-zips"));
        return 0;
      }
      if (args.Length >= 3 && args[0] == "client") {
        // The type is matched without regard to case, and an unknown name makes Enum.Parse throw.
        // Arguments four and five fill the error code and host in that order, so a host can only
        // be given together with an error code.
        RunClient(args[1], Enum.Parse<ZipLogType>(args[2], true), args.Length > 3 ? args[3] : null, args.Length > 4 ? args[4] : null);
        return 0;
      }
      // Exit code 2 marks a usage error; both modes return 0.
      Console.Error.WriteLine("usage: serve [zipDir] | client NAME TYPE [ERRORCODE] [HOST]");
      return 2;
    }

    private static void Serve(string zipDir) {
      // Zip creates its files with File.Create, which fails if this folder does not exist;
      // CreateDirectory does nothing when it already does.
      Directory.CreateDirectory(zipDir);
      LogConnector.RegisterServer(new Log(zipDir));
      Console.WriteLine("Serving logi, zipped logs in " + zipDir + ". Press Enter to stop.");
      // Also returns when standard input ends, because ReadLine then returns null.
      Console.ReadLine();
      LogConnector.UnregisterServer();
    }

    private static void RunClient(string name, ZipLogType type, string errorCode, string host) {
      ILog log = LogConnector.Connect(host);
      IServerSession session = log.RegisterClient(name);
      var client = new Client();
      // Must come before the package request: Zip only asks the logging clients registered at that
      // moment, so without this step the package would count zero logging clients.
      session.RegisterLoggingClient(client);
      Console.WriteLine("Zipped log folder: " + session.GetZippedLogDir());
      if (errorCode == null) {
        // Blocks until the session has asked this client to write to disk, built the zip and
        // called ZippedLogfileCreated, so the path is printed before this call returns.
        session.CreateZippedLogFile(type, client);
      } else {
        session.CreateZippedLogFileWithErrorCode(type, errorCode, client);
      }
      // Removes the session of this name from the server's map.
      session.UnregisterClient();
      LogConnector.Disconnect(log);
    }
  }

  /// <summary>
  /// The server's ILog: one session per client name.
  /// </summary>
  class Log : ILog {
    private readonly string mZipDir;
    /// <summary>
    /// Keyed by client name and locked because requests may arrive on separate threads.
    /// </summary>
    private readonly Dictionary<string, Session> mSessions = new Dictionary<string, Session>();

    public Log(string zipDir) {
      mZipDir = zipDir;
    }

    public IServerSession RegisterClient(string clientName) {
      Console.WriteLine("RegisterClient(" + clientName + ")");
      lock (mSessions) {
        // A second client with a name already present gets the same Session, and so shares its
        // logging clients.
        if (!mSessions.TryGetValue(clientName, out Session session)) {
          // The drop action captures the name, so UnregisterClient later removes this entry.
          mSessions[clientName] = session = new Session(clientName, mZipDir, () => Drop(clientName));
        }
        return session;
      }
    }

    private void Drop(string clientName) {
      lock (mSessions) {
        // Removing a name that is not present just returns false and does not throw.
        mSessions.Remove(clientName);
      }
    }
  }

  class Session : IServerSession {
    private readonly string mName;
    private readonly string mZipDir;
    private readonly Action mDrop;
    /// <summary>
    /// Plain list, so the same client registered twice is asked twice.
    /// </summary>
    private readonly List<ILoggingClient> mLoggingClients = new List<ILoggingClient>();

    public Session(string name, string zipDir, Action drop) {
      mName = name;
      mZipDir = zipDir;
      mDrop = drop;
    }

    public void RegisterLoggingClient(ILoggingClient client) {
      Console.WriteLine(mName + ": RegisterLoggingClient");
      lock (mLoggingClients) {
        mLoggingClients.Add(client);
      }
    }

    public void CreateZippedLogFile(ZipLogType type, ICreateZipLogFileClient client) {
      Console.WriteLine(mName + ": CreateZippedLogFile(" + type + ")");
      Zip(type, null, client);
    }

    public void CreateZippedLogFileWithErrorCode(ZipLogType type, string errorCode, ICreateZipLogFileClient client) {
      Console.WriteLine(mName + ": CreateZippedLogFileWithErrorCode(" + type + ", " + errorCode + ")");
      Zip(type, errorCode, client);
    }

    public string GetZippedLogDir() {
      Console.WriteLine(mName + ": GetZippedLogDir");
      return mZipDir;
    }

    public void UnregisterClient() {
      Console.WriteLine(mName + ": UnregisterClient");
      mDrop();
    }

    /// <summary>
    /// Asks each logging client to write its logs to disk and waits for its Done, then zips the
    /// package and tells the client its path.
    /// </summary>
    private void Zip(ZipLogType type, string errorCode, ICreateZipLogFileClient client) {
      ILoggingClient[] loggingClients;
      lock (mLoggingClients) {
        // Takes a copy under the lock, so the slow callbacks below run without holding it and a
        // registration arriving meanwhile is not blocked.
        loggingClients = mLoggingClients.ToArray();
      }
      // The clients are asked one after another, so each lost client adds up to 10 s; three lost
      // clients delay the zip by up to 30 s.
      foreach (ILoggingClient loggingClient in loggingClients) {
        var replyHandler = new ReplyHandler(mName);
        loggingClient.LoggingToDisk(replyHandler);
        replyHandler.Wait();
      }
      // For name alice, type Full and error code E42 the path is alice-Full-E42.zip; with a null
      // code it is alice-Full.zip. File.Create overwrites an earlier package with the same name.
      string path = Path.Combine(mZipDir, mName + "-" + type + (errorCode == null ? "" : "-" + errorCode) + ".zip");
      // The writer is disposed before the archive, so the entry is flushed before the archive
      // writes its directory.
      using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
      using (var writer = new StreamWriter(zip.CreateEntry(mName + ".log").Open())) {
        // A null error code is concatenated as an empty string.
        writer.WriteLine(DateTime.Now + " " + mName + ": " + type + " package, error code " + errorCode + ", " + loggingClients.Length + " logging client(s)");
      }
      Console.WriteLine(mName + ": ZippedLogfileCreated(" + path + ")");
      // Called only after both usings have closed the file, so the path names a complete zip.
      client.ZippedLogfileCreated(path);
    }
  }

  class ReplyHandler : ILoggingToDiskReplyHandler {
    private readonly string mName;
    private readonly ManualResetEventSlim mDone = new ManualResetEventSlim();

    public ReplyHandler(string name) {
      mName = name;
    }

    public void Done() {
      Console.WriteLine(mName + ": Done");
      // The event stays set, so a Done that arrives before Wait starts still releases it.
      mDone.Set();
    }

    /// <summary>
    /// A logging client whose connection is lost never calls Done, so the wait ends after 10 s.
    /// </summary>
    public void Wait() {
      // A timeout returns false, which is ignored; Zip carries on either way.
      mDone.Wait(TimeSpan.FromSeconds(10));
    }
  }

  /// <summary>
  /// The client's callbacks.
  /// </summary>
  class Client : ILoggingClient, ICreateZipLogFileClient {
    public void LoggingToDisk(ILoggingToDiskReplyHandler replyHandler) {
      Console.WriteLine("Asked to write logs to disk; done.");
      // Answers from inside the callback itself; over the connection this is a nested call back to
      // the server, which works because each request runs on a thread of its own.
      replyHandler.Done();
    }

    public void ZippedLogfileCreated(string zipLogFileName) {
      Console.WriteLine("Zipped log package: " + zipLogFileName);
    }
  }
}
