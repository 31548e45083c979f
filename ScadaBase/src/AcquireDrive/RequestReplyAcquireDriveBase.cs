/*
 * ReceiveCompleted always returns false, so no reply is ever taken as complete early. AcquireData
 * turns a Connected state back into Start before handing over to the base, so each cycle after the
 * cycle wait begins again from Start.
 */
using ScadaBase.Common;
using ScadaBase.Link;

namespace ScadaBase.AcquireDrive
{
    /// <summary>
    /// 请求应答采集驱动基类
    /// 回复在接收等待时间到达后处理，每个采集循环都从Start开始
    /// </summary>
    public abstract class RequestReplyAcquireDriveBase : QuickRequestReplyAcquireDriveBase
    {
        /// <summary>
        /// 接收完成，不判断，等待接收等待时间到达
        /// </summary>
        protected override bool ReceiveCompleted(LinkData recv)
        {
            return false;
        }

        /// <summary>
        /// 采集数据，循环等待结束后从Start开始
        /// </summary>
        protected override void AcquireData()
        {
            if (CurrentAcquireState == AcquireState.Connected)
            {
                CurrentAcquireState = AcquireState.Start;
            }
            base.AcquireData();
        }
    }
}
