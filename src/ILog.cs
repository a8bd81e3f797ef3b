/*
 * Entry point where a named client registers and receives a server session.
 */
namespace Ixvera.IFace.Logi
{
  public interface ILog
  {
    IServerSession RegisterClient(
    string clientName
    );
  }
}
