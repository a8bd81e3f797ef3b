/*
 * Callback that receives a LoggingToDisk request together with a handler to answer on.
 */
namespace Ixvera.IFace.Logi
{
  public interface ILoggingClient
  {
    void LoggingToDisk(
    ILoggingToDiskReplyHandler replyHandler
    );
  }
}
