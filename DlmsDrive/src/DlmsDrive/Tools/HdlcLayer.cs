/*
 * Builds HDLC frames and checks and unpacks received ones, keeping the sequence state in two
 * static control bytes shared by all callers. SenderFrame holds the last control byte produced for
 * sending, and ReceiverFrame holds the control byte of the last reply passed to GetData. InitFrame
 * resets both; NextIFrame and NextRRFrame then derive each new control byte from them. The helpers
 * treat bit 0 as the I-frame marker (0), bits 1–3 as the send count, bit 4 as the poll/final bit
 * and bits 5–7 as the receive count.
 */
using System;

namespace DlmsDrive.Tools
{
    public class HdlcLayer
    {
        private static byte SenderFrame;
        private static byte ReceiverFrame;

        /// <summary>
        /// 重置帧序列值
        /// </summary>
        private static void ResetFrameSequence()
        {
            // Starting values from which InitFrame derives the first control byte.
            SenderFrame = 0xfe;
            ReceiverFrame = 0x0e;
        }

        /// <summary>
        /// 增加接收帧序列值
        /// </summary>
        /// <param name="frame"></param>
        /// <returns></returns>
        private static byte IncreaseReceiverSequence(byte frame)
        {
            // Adds one to bits 5–7, with the byte cast wrapping 7 back to 0, sets bit 4, and keeps
            // bits 0–3. For example, 0xf0 becomes 0x10.
            return (byte)((frame + 32) | 0x10 | (frame & 0x0e));
        }

        /// <summary>
        /// 增加发送帧序列值
        /// </summary>
        /// <param name="frame"></param>
        /// <returns></returns>
        private static byte IncreaseSendSequence(byte frame)
        {
            // Adds one to bits 1–3 modulo 8, keeps bits 4–7 and clears bit 0. For example, 0xfe
            // becomes 0xf0 and 0x10 becomes 0x12.
            return (byte)((frame & 0xf0) | ((frame + 2) & 0x0e));
        }

        /// <summary>
        /// 交换发送帧和接收帧序列值
        /// </summary>
        /// <param name="frame"></param>
        /// <returns></returns>
        private static byte SwapSendReceiveSequence(byte frame)
        {
            // Exchanges bits 1–3 with bits 5–7 and keeps bits 0 and 4, so 0x12 becomes 0x30.
            return (byte)(((frame << 4) & 0xe0) | ((frame >> 4) & 0x0e) | (frame & 0x11));
        }

        /// <summary>
        /// 设置发送帧号为0
        /// </summary>
        /// <param name="frame"></param>
        /// <returns></returns>
        private static byte SetSendSequenceZero(byte frame)
        {
            // Keeps bits 4–7, clears bits 1–3 and sets bit 0.
            return (byte)((frame & 0xf0) | 0x01);
        }

        /// <summary>
        /// 获取接收帧用于发送
        /// </summary>
        /// <param name="frame"></param>
        /// <param name="prev"></param>
        /// <returns></returns>
        private static byte GetRecvPartToSend(byte frame, byte prev)
        {
            // Copies prev's bits 5–7 into bits 1–3 and keeps frame's other bits.
            return (byte)((frame & 0xf1) | ((prev & 0xe0) >> 4));
        }

        /// <summary>
        /// 初始化帧序列
        /// </summary>
        public static byte InitFrame()
        {
            // Traced from the reset, 0xfe becomes 0xf0 and then 0x10, so the first I-frame has
            // both counts at zero and bit 4 set.
            ResetFrameSequence();
            SenderFrame = IncreaseSendSequence(SenderFrame);
            SenderFrame = IncreaseReceiverSequence(SenderFrame);
            return SenderFrame;
        }

        /// <summary>
        /// 获取下一个I帧序列
        /// </summary>
        /// <returns></returns>
        public static byte NextIFrame()
        {
            // Chooses a case from bit 0 of the last sent and last received control bytes; when
            // both bits are set, SenderFrame is returned unchanged.
            bool sSequenceBit = (SenderFrame & 0x01) != 0, rSequenceBit = (ReceiverFrame & 0x01) != 0;
            if (!sSequenceBit && !rSequenceBit) 
            {
                // After an I-frame reply to an I-frame, both counts advance, so 0x10 becomes 0x12
                // and then 0x32.
                SenderFrame = IncreaseSendSequence(SenderFrame);
                SenderFrame = IncreaseReceiverSequence(SenderFrame);
            }
            else if(!sSequenceBit & rSequenceBit){
                // After a reply with bit 0 set, the send count is taken from that reply's receive
                // count.
                SenderFrame = GetRecvPartToSend(SenderFrame, ReceiverFrame);
            }
            else if (sSequenceBit && !rSequenceBit) {
                // After one of our RR frames, the reply's send count plus one becomes the new
                // receive count, and the reply's receive count becomes the new send count.
                SenderFrame = IncreaseSendSequence(ReceiverFrame);
                SenderFrame = SwapSendReceiveSequence(SenderFrame);
            }
            return SenderFrame;
        }

        /// <summary>
        /// 获取下一个RR帧，仅改变发送帧的值
        /// </summary>
        /// <returns></returns>
        public static byte NextRRFrame() 
        {
            // The receive count moves on only when the last reply was an I-frame. For example, a
            // received 0x10 becomes 0x12, is swapped to 0x30, and ends as 0x31.
            if ((ReceiverFrame & 0x01) == 0)
            {
                SenderFrame = IncreaseSendSequence(ReceiverFrame);
                SenderFrame = SwapSendReceiveSequence(SenderFrame);
                SenderFrame = SetSendSequenceZero(SenderFrame);
            }
            else 
            {
                SenderFrame = SetSendSequenceZero(SenderFrame);
            }
            return SenderFrame;
        }

        /// <summary>
        /// 获取Hdlc帧
        /// </summary>
        /// <param name="targetAddr"></param>
        /// <param name="sourceAddr"></param>
        /// <param name="controlByte"></param>
        /// <param name="userData"></param>
        /// <returns></returns>
        public static byte[] GetFrame(byte[] targetAddr, byte[] sourceAddr, byte controlByte, byte[] userData) 
        {
            // The length counts everything between the two 0x7E flags: format and length bytes,
            // addresses, control and a two-byte check. A frame with a payload adds two more check
            // bytes plus the payload. With one-byte addresses, a bare frame gives 7. The length is
            // stored in one byte.
            int len = 5 + targetAddr.Length + sourceAddr.Length;
            if (userData != null)
                len += 2 + userData.Length;
            ByteBuffer ret = new ByteBuffer();
            ret.AddValue(0x7E);
            ret.AddValue(0xA0);
            ret.AddValue((byte)len);
            ret.AddValue(targetAddr);
            ret.AddValue(sourceAddr);
            ret.AddValue(controlByte);
            if (userData == null)
            {
                // A bare frame gets a single check value over every byte after the opening flag.
                byte[] temp = ret.ToBytes();
                byte[] fcsBytes = ByteConvert.ToBytes(FCS16.CountFCS16(temp, 1, temp.Length - 1));
                ret.AddValue(fcsBytes);
                ret.AddValue(0x7E);
                return ret.ToBytes();
            }
            else
            {
                // With a payload, a header check follows the control byte, and a second check
                // covers the header, that first check and the payload.
                byte[] temp1 = ret.ToBytes();
                byte[] fcsBytes1 = ByteConvert.ToBytes(FCS16.CountFCS16(temp1, 1, temp1.Length - 1));
                ret.AddValue(fcsBytes1);
                ret.AddValue(userData);
                byte[] temp2 = ret.ToBytes();
                byte[] fcsBytes2 = ByteConvert.ToBytes(FCS16.CountFCS16(temp2, 1, temp2.Length - 1));
                ret.AddValue(fcsBytes2);
                ret.AddValue(0x7E);
                return ret.ToBytes();
            }
        }

        /// <summary>
        /// 检查返回报文是否完整
        /// </summary>
        /// <param name="targetAddr"></param>
        /// <param name="sourceAddr"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool CheckRecvValid(byte[] targetAddr, byte[] sourceAddr, byte[] data)
        {
            if (data == null)
                return false;
            if (data.Length < 9) //最短是7E A0 03 X1 X2 X3 XX XX XX XX 7E
                return false;
            if (data[0] != 0x7E || data[1] != 0xA0 || data[data.Length - 1] != 0x7E)
                return false;
            // The length byte must equal the whole frame length minus the two flags.
            if (data[2] != data.Length - 2)
                return false;
            int pointer = 3, ret;
            // The reply must list our source address first and our target second, the reverse of
            // GetFrame's order.
            for (ret = 0; ret < sourceAddr.Length; ret++)
            {
                if (data[ret + pointer] != sourceAddr[ret])
                    return false;
            }

            pointer += sourceAddr.Length;

            for (ret = 0; ret < targetAddr.Length; ret++)
            {
                if (data[ret + pointer] != targetAddr[ret])
                    return false;
            }
            ret = targetAddr.Length + sourceAddr.Length;
            byte[] fcsBytes;
            // A frame of exactly 7 bytes plus the addresses has no payload and one check; any
            // longer frame has both its header check and final check verified.
            if (data.Length == 7 + ret)
            {
                fcsBytes = ByteConvert.ToBytes(FCS16.CountFCS16(data, 1, 3 + ret));
                if (data[4 + ret] != fcsBytes[0] || data[5 + ret] != fcsBytes[1])
                    return false;
            }
            else
            {
                fcsBytes = ByteConvert.ToBytes(FCS16.CountFCS16(data, 1, 3 + ret));
                if (data[4 + ret] != fcsBytes[0] || data[5 + ret] != fcsBytes[1])
                    return false;

                byte[] fcsBytes2 = ByteConvert.ToBytes(FCS16.CountFCS16(data, 1, data.Length - 4));

                if (data[data.Length - 3] != fcsBytes2[0] || data[data.Length - 2] != fcsBytes2[1])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// 返回controlByte 与 UserData
        /// </summary>
        /// <param name="data"></param>
        public static void GetData(byte[] targetAddr, byte[] sourceAddr, byte[] data, bool cont, out byte controlByte, out byte[] userData)
        {
            if (data == null)
            {
                controlByte = 0x00;
                userData = null;
                return;
            }

            int addrLength = targetAddr.Length + sourceAddr.Length;
            // Every reply updates the shared receive state, including replies whose payload is
            // then rejected below.
            ReceiverFrame = data[3 + addrLength];
            if (data.Length == 7 + addrLength)
            {
                controlByte = data[3 + addrLength];
                userData = null;
            }
            else
            {
                // A first segment must carry e6 e7 00 after the header check. Its payload starts
                // past those three bytes, and controlByte becomes the payload's first byte rather
                // than the HDLC control. Without that header, the HDLC control is returned with no
                // data.
                if (!cont)
                {
                    if (data[6 + addrLength] != 0xe6 || data[7 + addrLength] != 0xe7 || data[8 + addrLength] != 0x00)
                    {
                        controlByte = data[3 + addrLength];
                        userData = null;
                        return;
                    }

                    controlByte = data[9 + addrLength];
                    // 9 + addrLength + payload length + 3 (two check bytes and the closing flag)
                    // equals data.Length.
                    userData = new byte[data.Length - 12 - addrLength];
                    Array.Copy(data, 9 + addrLength, userData, 0, userData.Length);
                }
                else
                {
                    // A continuation segment has no e6 e7 00 header, so its payload starts right
                    // after the header check and controlByte stays the HDLC control byte.
                    controlByte = data[3 + addrLength];
                    userData = new byte[data.Length - 9 - addrLength];
                    Array.Copy(data, 6 + addrLength, userData, 0, userData.Length);
                }
            }
        }
    }
}
