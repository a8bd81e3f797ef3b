/*
 * Callback interface that is handed the name of a zipped log file.
 */
namespace Ixvera.IFace.Logi
{
  public interface ICreateZipLogFileClient
  {
    void ZippedLogfileCreated(
    string zipLogFileName
    );
  }
}
