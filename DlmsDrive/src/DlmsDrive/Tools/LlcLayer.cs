/*
 * Prepends the fixed three bytes e6 e6 00 to a payload before HdlcLayer frames it.
 */
using System;

namespace DlmsDrive.Tools
{
    public class LlcLayer
    {
        public static byte[] GetFrame(byte[] userData) 
        {
            byte[] ret = new byte[userData.Length + 3];
            ret[0] = 0xe6;
            ret[1] = 0xe6;
            ret[2] = 0x00;
            Array.Copy(userData, 0, ret, 3, userData.Length);
            return ret;
        }
    }
}
