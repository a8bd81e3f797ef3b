/*
 * Per-client session calls: register a logging client, request zipped logs of a ZipLogType
 * (optionally with an error code) with a callback, read the zipped log directory, and unregister.
 */
namespace Ixvera.IFace.Logi
{
  public interface IServerSession
  {
    void RegisterLoggingClient(
    ILoggingClient client
    );
    void CreateZippedLogFile(
    Ixvera.IFace.Logi.ZipLogType type
    , 
    ICreateZipLogFileClient client
    );
    void CreateZippedLogFileWithErrorCode(
    Ixvera.IFace.Logi.ZipLogType type
    ,
    string errorCode
    , 
    ICreateZipLogFileClient client
    );
    string GetZippedLogDir(
    );
    void UnregisterClient(
    );
  }
}
