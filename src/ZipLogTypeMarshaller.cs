/*
 * Defines ZipLogType and marshals it as a plain Int32 of its numeric value. Decode casts without
 * checking, so numbers other than 0, 1 or 2 pass through as unnamed values.
 */
using System.IO;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Logi
{
  public enum ZipLogType
  {
    MAndL = 0,
    Full = 1,
    FunctionalLogging = 2,
  }

  public static class ZipLogTypeMarshaller
  {
    public static int SizeOf(ZipLogType value)
    {
      return 4;
    }

    public static void Encode(BinaryWriter toSend, ZipLogType value, ConnectionHandler ch)
    {
      toSend.Write((int)value);
    }

    public static ZipLogType Decode(BinaryReader data, ConnectionHandler ch)
    {
      return (ZipLogType)data.ReadInt32();
    }
  }
}
