// Stand-in for the maker's IPC runtime (Ixvera.Proglibs.Ipc2): the message, the marshallers of
// plain values and the interfaces of stubs and proxies, only as far as the logi module calls them.
namespace Ixvera.Proglibs.Ipc2 {
  using System.IO;
  using System.Text;
  /// <summary>
  /// One message's bytes: written through Writer before it is sent, read through Reader once it
  /// has arrived.
  /// </summary>
  public class ByteStream {
    private readonly MemoryStream mStream;

    internal ByteStream(MemoryStream stream) {
      mStream = stream;
      Writer = new BinaryWriter(stream);
      Reader = new BinaryReader(stream);
    }

    public BinaryWriter Writer { get; }
    public BinaryReader Reader { get; }

    internal byte[] ToArray() {
      return mStream.ToArray();
    }
  }

  /// <summary>
  /// An object of this end that the other end calls through a proxy. The connection handler
  /// routes a request by Id and finds the stub of an object again by Key.
  /// </summary>
  public interface IStub {
    int Id { get; }
    object Key { get; }
    ByteStream Receive(ByteStream data, ConnectionHandler ch);
    void IncreaseReferenceCount();
    int DecreaseReferenceCount(int amount);
  }

  /// <summary>
  /// This end's handle on a stub of the other end.
  /// </summary>
  public interface IProxy {
    int StubId { get; }
    void IncreaseReferenceCount();
    void ReleaseReferences();
  }

  public static class IntMarshaller {
    public static int SizeOf(int value) {
      return sizeof(int);
    }
    public static void Encode(BinaryWriter toSend, int value, ConnectionHandler ch) {
      toSend.Write(value);
    }
    public static int Decode(BinaryReader data, ConnectionHandler ch) {
      return data.ReadInt32();
    }
  }

  public static class ByteMarshaller {
    public static int SizeOf(byte value) {
      return sizeof(byte);
    }
    public static void Encode(BinaryWriter toSend, byte value, ConnectionHandler ch) {
      toSend.Write(value);
    }
    public static byte Decode(BinaryReader data, ConnectionHandler ch) {
      return data.ReadByte();
    }
  }

  /// <summary>
  /// A string travels as the length of its UTF-8 bytes, -1 for null, followed by those bytes.
  /// </summary>
  public static class StringMarshaller {
    public static int SizeOf(string value) {
      return sizeof(int) + (value == null ? 0 : Encoding.UTF8.GetByteCount(value));
    }
    public static void Encode(BinaryWriter toSend, string value, ConnectionHandler ch) {
      if (value == null) {
        toSend.Write(-1);
        return;
      }
      byte[] bytes = Encoding.UTF8.GetBytes(value);
      toSend.Write(bytes.Length);
      toSend.Write(bytes);
    }
    public static string Decode(BinaryReader data, ConnectionHandler ch) {
      int length = data.ReadInt32();
      return length < 0 ? null : Encoding.UTF8.GetString(data.ReadBytes(length));
    }
  }
}
