/*
 * Compares a DLMS SNRM frame and an IEC 104 interrogation frame with fixed bytes, which also fixes
 * the address encoding and the send-number counting.
 */
using DlmsDrive.Tools;
using Iec104Drive.Tools;
using Xunit;

namespace Scada.Tests
{
    public class FrameTests
    {
        [Fact]
        public void SnrmFromClient16ToServer1CarriesTheHdlcFrameCheck()
        {
            // DlmsDrive 的默认地址
            DlmsHelper.SourceAddr = 16;
            DlmsHelper.TargetAddr = 1;

            // 0x03 is 1<<1|1 and 0x21 is 16<<1|1, the single-byte HDLC forms of the two static
            // addresses set above.
            Assert.Equal(new byte[] { 0x7E, 0xA0, 0x07, 0x03, 0x21, 0x93, 0x0F, 0x01, 0x7E }, DlmsHelper.GetSnrmFrame());
        }

        [Fact]
        public void GeneralInterrogationOfCommonAddress1()
        {
            ushort sendNo = 0;
            byte[] asdu = Iec104Helper.GetAsdu(1, TypeIdentity.Summon, false, 1, TransferReason.Active, new byte[] { 0, 0, 0, 20 });

            byte[] frame = Iec104Helper.GetFrameI(ref sendNo, 0, asdu);

            Assert.Equal(new byte[] { 0x68, 0x0E, 0x00, 0x00, 0x00, 0x00, 0x64, 0x01, 0x06, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x14 }, frame);
            Assert.Equal(2, sendNo);
        }
    }
}
