/*
 * Builds and takes apart the byte pieces of IEC 60870-5-104 frames. GetAsdu forms an ASDU, and
 * GetFrameI, GetFrameS and GetFrameU wrap data in the 6-byte APCI with the 0x68 start byte. The
 * remaining methods split the qualifier byte, size and encode values, and convert 3-byte object
 * addresses. All methods are static and keep no state; the caller holds the sequence numbers,
 * which GetFrameI advances through its ref parameter.
 */
using System;

namespace Iec104Drive.Tools
{
    public static class Iec104Helper
    {
        /// <summary>
        /// Layout: type; qualifier, holding the count plus 0x80 when successive; cause; originator
        /// address 0; two-byte common address; then data. For example, num 3 with successive true
        /// gives the qualifier 0x83.
        /// </summary>
        public static byte[] GetAsdu(ushort slaveAddr, TypeIdentity typeId, bool successive, byte num, TransferReason reason, byte[] data)
        {
            byte[] addrBytes = BitConverter.GetBytes(slaveAddr);
            byte[] ret = new byte[6 + data.Length];
            ret[0] = (byte)typeId;
            ret[1] = (byte)(num + (successive ? 0x80 : 0));
            ret[2] = (byte)reason;
            ret[3] = 0; // Addr
            ret[4] = addrBytes[0];
            ret[5] = addrBytes[1];
            Array.Copy(data, 0, ret, 6, data.Length);
            return ret;
        }
        // length = 4 + ASDU.Length
        public static byte[] GetFrameI(ref ushort sendNo, ushort recvNo, byte[] ASDU)
        {
            byte[] sendNoBytes = BitConverter.GetBytes(sendNo);
            byte[] recvNoBytes = BitConverter.GetBytes(recvNo);
            // Six APCI bytes: start 0x68, the length, two send-number bytes, then two
            // receive-number bytes.
            byte[] frame = new byte[6 + ASDU.Length];
            frame[0] = 0x68;
            frame[1] = (byte)(frame.Length - 2);
            frame[2] = sendNoBytes[0];
            frame[3] = sendNoBytes[1];
            frame[4] = recvNoBytes[0];
            frame[5] = recvNoBytes[1];
            Array.Copy(ASDU, 0, frame, 6, ASDU.Length);
            // The caller's counter moves by 2 because it is kept already shifted one bit, as it
            // sits in the control field.
            sendNo += 2;
            return frame;
        }
        public static byte[] GetFrameS(ushort recvNo)
        {
            byte[] recvNoBytes = BitConverter.GetBytes(recvNo);
            // S-frame: control bytes 0x01 0x00 followed by the receive number alone.
            return new byte[] { 0x68, 4, 0x01, 0, recvNoBytes[0], recvNoBytes[1] };
        }

        public static byte[] GetFrameU(CommandType cmd)
        {
            // The command value fills the first control byte; the other three are zero.
            return new byte[] { 0x68, 4, (byte)cmd, 0, 0, 0 };
        }

        public static void GetSqNumber(byte b, out byte SQ, out byte number)
        {
            // For example, 0x83 gives SQ 1 and number 3.
            SQ = (byte)(b >> 7);
            number = (byte)(b & 0x7F);
        }

        public static int GetDataLength(TypeIdentity typeId)
        {
            if (typeId == TypeIdentity.SinglePoint || typeId == TypeIdentity.DoublePoint)
            {
                return 1;
            }
            else if (typeId == TypeIdentity.NormalizeValue || typeId == TypeIdentity.IntegerValue)
            {
                return 3;
            }
            else
            {
                return 5;
            }
        }

        public static byte[] GetData(string value, TypeIdentity typeId, bool isUnsigned)
        {
            byte[] ret = null;
            if (typeId == TypeIdentity.SinglePoint)
            {
                ret = new byte[1];
                // Any text other than "1" encodes as 0.
                ret[0] = (byte)(value== "1" ? 1 : 0);
            }
            else if (typeId == TypeIdentity.DoublePoint)
            {
                ret = new byte[1];
                ret[0] = 0;
                // Unparseable or out-of-range text encodes as 0.
                if (int.TryParse(value, out var number))
                {
                    if (number >= 0 && number < 4)
                    {
                        ret[0] = (byte)number;
                    }
                }
            }
            else if (typeId == TypeIdentity.NormalizeValue || typeId == TypeIdentity.IntegerValue)
            {
                ret = new byte[3];
                if (isUnsigned)
                {
                    // A failed TryParse leaves 0, which is then encoded; the third (quality) byte
                    // stays 0.
                    ushort.TryParse(value, out ushort sValue);
                    Array.Copy(BitConverter.GetBytes(sValue), ret, 2);
                }
                else
                {
                    short.TryParse(value, out short sValue);
                    Array.Copy(BitConverter.GetBytes(sValue), ret, 2);
                }
            }
            else
            {
                ret = new byte[5];
                float.TryParse(value, out var number);
                Array.Copy(BitConverter.GetBytes(number), ret, 4);
            }
            return ret;
        }

        public static int ToAddr3(byte[] bytes, int start)
        {
            // Little-endian three-byte address: the bytes 01 02 00 give 0x0201, which is 513.
            return (bytes[start + 2] << 16) + (bytes[start + 1] << 8) + bytes[start];
        }

        public static byte[] FromAddr3(int value)
        {
            byte[] ret = new byte[3];
            // Keeps the first three bytes BitConverter yields; on a little-endian host these are
            // the low 24 bits, and any higher bits are dropped.
            Array.Copy(BitConverter.GetBytes(value), ret, 3);
            return ret;
        }
    }
}
