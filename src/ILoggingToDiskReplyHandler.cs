/*
 * Reply handler with a single parameterless Done call, answered after LoggingToDisk.
 */
namespace Ixvera.IFace.Logi
{
  public interface ILoggingToDiskReplyHandler
  {
    void Done(
    );
  }
}
