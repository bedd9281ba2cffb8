/// <summary>
/// A disposable byte store that is read and written one byte at a time by index.
/// </summary>
internal interface IByteStream : System.IDisposable
{

    void ReadByte(int index, out byte value);

    void WriteByte(int index, ref byte value);
}
