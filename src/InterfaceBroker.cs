/*
 * Creates, for each remote interface, the client-side proxy that forwards calls over a
 * ConnectionHandler and the server-side stub that wraps a local instance, and reads that instance
 * back out of a stub. Marshallers and connectors reach these factories through
 * IInterfaceBrokers.Logi, so a subclass can override any virtual method to supply its own proxy or
 * stub types. Every interface here gets the same three methods: make a proxy, make a stub, and get
 * the stub's instance.
 */
namespace Ixvera.IFace.Logi {
  using Ixvera.Proglibs.Dus;
  using Ixvera.Proglibs.Ipc2;
  #region [policy]
  #endregion [policy]
  public class InterfaceBroker
  {
    /// <summary>
    /// The id is the stub id on the server that this proxy addresses. The brokers are passed on so
    /// the proxy can marshal interface-typed arguments and results.
    /// </summary>
    public virtual IProxy MakeLogProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers) {
      return new LogProxy(id, ch, brokers);
    }
    /// <summary>
    /// The key and id come from ConnectionHandler.GetOrCreateStub in the marshallers and the
    /// connector, which pass this factory as a lambda.
    /// </summary>
    public virtual IStub MakeLogStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, ILog instance) {
      return new LogStub(key, id, ch, brokers, instance);
    }
    /// <summary>
    /// The cast throws InvalidCastException when the stub was built by another factory, for example
    /// when a stub id resolves to a stub of a different interface.
    /// </summary>
    public virtual  ILog GetLogInstance(IStub stub){
      return ((LogStub)stub).Instance;
    }
    public virtual IProxy MakeServerSessionProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers) {
      return new ServerSessionProxy(id, ch, brokers);
    }
    public virtual IStub MakeServerSessionStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IServerSession instance) {
      return new ServerSessionStub(key, id, ch, brokers, instance);
    }
    public virtual  IServerSession GetServerSessionInstance(IStub stub){
      return ((ServerSessionStub)stub).Instance;
    }
    public virtual IProxy MakeLoggingClientProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers) {
      return new LoggingClientProxy(id, ch, brokers);
    }
    public virtual IStub MakeLoggingClientStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, ILoggingClient instance) {
      return new LoggingClientStub(key, id, ch, brokers, instance);
    }
    public virtual  ILoggingClient GetLoggingClientInstance(IStub stub){
      return ((LoggingClientStub)stub).Instance;
    }
    public virtual IProxy MakeCreateZipLogFileClientProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers) {
      return new CreateZipLogFileClientProxy(id, ch, brokers);
    }
    public virtual IStub MakeCreateZipLogFileClientStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, ICreateZipLogFileClient instance) {
      return new CreateZipLogFileClientStub(key, id, ch, brokers, instance);
    }
    public virtual  ICreateZipLogFileClient GetCreateZipLogFileClientInstance(IStub stub){
      return ((CreateZipLogFileClientStub)stub).Instance;
    }
    public virtual IProxy MakeLoggingToDiskReplyHandlerProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers) {
      return new LoggingToDiskReplyHandlerProxy(id, ch, brokers);
    }
    public virtual IStub MakeLoggingToDiskReplyHandlerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, ILoggingToDiskReplyHandler instance) {
      return new LoggingToDiskReplyHandlerStub(key, id, ch, brokers, instance);
    }
    public virtual  ILoggingToDiskReplyHandler GetLoggingToDiskReplyHandlerInstance(IStub stub){
      return ((LoggingToDiskReplyHandlerStub)stub).Instance;
    }
  }
}
