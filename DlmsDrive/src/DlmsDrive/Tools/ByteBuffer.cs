/*
 * Collects bytes at a write pointer in a fixed 256-byte array and returns a trimmed copy; the
 * frame builders use it to lay out headers, lengths and payloads.
 */
using System;

namespace DlmsDrive.Tools
{
    public class ByteBuffer
    {
        /// <summary>
        /// The capacity is fixed at 256 bytes, and any write past it throws instead of growing the
        /// array.
        /// </summary>
        private byte[] buffer;
        /// <summary>
        /// Next free index, which also equals the number of bytes written so far.
        /// </summary>
        private int pointer;

        public ByteBuffer() 
        {
            buffer = new byte[256];
            pointer = 0;
        }

        public void AddValue(byte value) 
        {
            buffer[pointer] = value;
            pointer++;
        }

        public void AddValue(byte[] value) 
        {
            Array.Copy(value, 0, buffer, pointer, value.Length);
            pointer += value.Length;
        }

        /// <summary>
        /// Writes a BER-style length. Values below 128 take a single byte; larger values take 0x81,
        /// 0x82 or 0x84 followed by 1, 2 or 4 big-endian bytes. For example, 200 gives 81 C8 and
        /// 300 gives 82 01 2C.
        /// </summary>
        public void AddLength(int length)
        {
            if (length < 128)
                AddValue((byte)length);
            else if (length < 256)
            {
                AddValue((byte)(0x80 + 0x01));
                AddValue((byte)length);
            }
            else if (length < 65536)
            {
                AddValue((byte)(0x80 + 0x02));
                AddValue(ByteConvert.ToBytes((ushort)length));
            }
            else
            {
                AddValue((byte)(0x80 + 0x04));
                AddValue(ByteConvert.ToBytes((uint)length));
            }
        }

        /// <summary>
        /// Overwrites a byte without moving the pointer, so an index at or past Length is left out
        /// of ToBytes.
        /// </summary>
        public void ChangeValue(int index, byte value) 
        {
            buffer[index] = value;
        }

        public int Length 
        {
            get 
            {
                return pointer;
            }
        }

        public byte[] ToBytes() 
        {
            byte[] ret = new byte[pointer];
            Array.Copy(buffer, ret, pointer);
            return ret;
        }
    }
}
