/*
 * Collects bytes in a fixed-size array behind a write pointer that never grows the array; Length
 * and Data cover only the bytes written so far, and Data hands back a copy of them.
 */
namespace ScadaBase.Tools.Code;

public class ByteBuffer
{
    private byte[] buffer;
    private int pointer;

    public ByteBuffer(int capacity)
    {
        this.buffer = new byte[capacity];
        this.pointer = 0;
    }

    public int Length { get { return this.pointer; } }

    public byte[] Data
    {
        get
        {
            byte[] data = new byte[this.Length];
            Array.Copy(this.buffer, data, this.Length);
            return data;
        }
    }

    public void AddByte(byte value)
    {
        this.buffer[this.pointer] = value;
        this.pointer++;
    }

    public void AddBytes(byte[] value)
    {
        if (value == null)
        {
            return;
        }
        Array.Copy(value, 0, this.buffer, this.pointer, value.Length);
        this.pointer += value.Length;
    }

    /// <summary>
    /// Patches a byte already written without moving the pointer, so Length stays the same; only
    /// AddByte and AddBytes advance the pointer.
    /// </summary>
    public void SetByte(byte value, int pos)
    {
        this.buffer[pos] = value;
    }

    public void SetBytes(byte[] value, int pos)
    {
        Array.Copy(value, 0, this.buffer, pos, value.Length);
    }
}
