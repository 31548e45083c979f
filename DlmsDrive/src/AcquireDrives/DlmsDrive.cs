/*
 * Reads a meter over DLMS/HDLC by running a request/reply state machine, one frame per step: an
 * optional IEC 1107 mode switch at temporary serial settings, then SNRM, AARQ, one read per
 * configured factor, and finally DISC. GetAcquireCommand builds the frame for CurrentAcquireState,
 * and HandleAcquireResult checks what came back, then advances the state or ends the cycle through
 * CycleCompleted. DlmsHelper addresses are static shared state, so both methods copy this
 * instance's addresses into it first. CurrentFactor carries the position in the factor list
 * between calls. Remote control is not supported.
 */
using DlmsDrive.Tools;
using ScadaBase.AcquireDrive;
using ScadaBase.Common;
using ScadaBase.Interact;
using ScadaBase.Link;
using System;
using System.Collections.Generic;

namespace AcquireDrives
{
    public class DlmsDrive : RequestReplyAcquireDriveBase
    {
        /// <summary>
        /// HDLC addresses for this meter, copied into the static DlmsHelper fields before each
        /// frame is built or checked.
        /// </summary>
        private int TargetAddr;
        private int SourceAddr;
        /// <summary>
        /// When true, the cycle starts with the IEC 1107 switch sequence before SNRM; when false it
        /// starts directly with SNRM.
        /// </summary>
        private bool TransferProtocol;
        /// <summary>
        /// Selects logical-name reads (classId plus obis) instead of short-name reads (snAddr), and
        /// is also passed to the AARQ builder.
        /// </summary>
        private bool UseLN;
        /// <summary>
        /// Index into CurrentDevice.Factors of the factor read in the Initiate state; it is set to
        /// 0 after a good AARQ and after the last factor.
        /// </summary>
        private int CurrentFactor;

        protected override void InitializeConfig()
        {
            // Defaults when not configured: target 1, source 16, IEC 1107 switching on, short-name
            // reads.
            TargetAddr = CurrentDevice.Config.GetMore<int>("targetAddr", 1);
            SourceAddr = CurrentDevice.Config.GetMore<int>("sourceAddr", 16);
            TransferProtocol = CurrentDevice.Config.GetMore<bool>("transferProtocol", true);
            UseLN = CurrentDevice.Config.GetMore<bool>("useLn", false);
        }

        protected override void InitializeOther()
        {
            // These are static members of DlmsHelper, so GetAcquireCommand and HandleAcquireResult
            // set this meter's addresses again before each frame is built or checked.
            DlmsHelper.SourceAddr = SourceAddr;
            DlmsHelper.TargetAddr = TargetAddr;
            CurrentAcquireState = AcquireState.Start;
        }

        protected override bool NeedAcquire()
        {
            // A device with no factors is never acquired, so the Initiate state never indexes an
            // empty factor list.
            return CurrentDevice.Factors.Count > 0;
        }

        protected override void GetAcquireCommand(out LinkData cmd, out bool needReply)
        {
            byte[] sendBytes = null;
            // Frames expect a reply unless a state below turns this off; both IEC 1107 commands
            // are sent without waiting for one.
            bool replyAfterSend = true;
            DlmsHelper.SourceAddr = SourceAddr;
            DlmsHelper.TargetAddr = TargetAddr;

            // Order of states: Start, then TranferPortSwitch and walt9600 only when
            // TransferProtocol is set, then Connectting, Initiate once per factor, and GetSet.
            switch (CurrentAcquireState)
            {
                case AcquireState.Start:
                    if (TransferProtocol)
                    {
                        // The port is switched before the command is built so the IEC 1107 request
                        // goes out at 300 baud, even parity, 7 data bits.
                        UseTempSerialPortConfiguration();
                        replyAfterSend = false;
                        sendBytes = DlmsHelper.GetIec1107TransferCommand();
                    }
                    else
                    {
                        sendBytes = DlmsHelper.GetSnrmFrame();
                    }
                    break;
                case AcquireState.TranferPortSwitch:
                    replyAfterSend = false;
                    sendBytes = DlmsHelper.GetIec1107SwitchCommand();
                    break;
                case AcquireState.walt9600:
                    // Restores the configured port settings before SNRM, so the HDLC session runs
                    // on the normal settings.
                    RecoverSerialPortConfiguration();
                    sendBytes = DlmsHelper.GetSnrmFrame();
                    break;
                case AcquireState.Connectting:
                    sendBytes = DlmsHelper.GetAarqFrame(UseLN);
                    break;
                case AcquireState.Initiate:
                    if (!UseLN)
                    {
                        // snAddr is parsed as hex, e.g. "FA00" gives 64000 and the default "0000"
                        // gives 0; text that is not hex or is above FFFF makes Convert.ToUInt16
                        // throw here.
                        sendBytes = DlmsHelper.GetReadSNFrame(Convert.ToUInt16(CurrentDevice.Factors[CurrentFactor].Config.GetMore<string>("snAddr", "0000"), 16));
                    }
                    else
                    {
                        sendBytes = DlmsHelper.GetRequestLNFrame(CurrentDevice.Factors[CurrentFactor].Config.GetMore<string>("classId", ""), CurrentDevice.Factors[CurrentFactor].Config.GetMore<string>("obis", ""));
                    }
                    break;
                case AcquireState.GetSet:
                    sendBytes = DlmsHelper.GetDiscFrame();
                    break;
                // Any other state leaves sendBytes null.
                default:
                    break;
            }

            cmd = new LinkData(sendBytes);
            needReply = replyAfterSend;
        }

        protected override void HandleAcquireResult(LinkData recv, bool noReply)
        {
            DlmsHelper.SourceAddr = SourceAddr;
            DlmsHelper.TargetAddr = TargetAddr;
            // With TransferProtocol set, Start sent its frame without a reply, so the state moves
            // on unconditionally.
            if (CurrentAcquireState == AcquireState.Start)
            {
                //发送完成
                if (TransferProtocol)
                {
                    //需要使用IEC 1107切换协议
                    CurrentAcquireState = AcquireState.TranferPortSwitch;
                    CurrentDevice.State = DeviceState.Normal;
                }
                else
                {
                    //不需要使用IEC 1107切换协议
                    bool success = false;

                    // Success needs a reply, a frame that passes the HDLC check, and a UA control
                    // byte; any failure logs and ends the cycle with CycleCompleted(true).
                    if (!noReply)
                    {
                        if (DlmsHelper.CheckRecvValid(recv.BytesData))
                        {
                            //HDLC校验帧正常，收到回复
                            DlmsHelper.GetData(recv.BytesData, false, out byte control, out byte[] info);
                            if (DlmsHelper.IsValidUa(control))
                            {
                                //响应正确，进入下一个状态
                                success = true;
                            }
                        }
                    }

                    if (success)
                    {
                        CurrentAcquireState = AcquireState.Connectting;
                        CurrentDevice.State = DeviceState.Normal;
                    }
                    else
                    {
                        Logger?.Detail(CurrentDevice.Config.Name, AcquireAction.Acquire, DataFlowDir.Receive, false, "SNRM error");
                        CurrentDevice.State = DeviceState.Communication;
                        CycleCompleted(true);
                    }
                }
            }
            else if (CurrentAcquireState == AcquireState.TranferPortSwitch)
            {
                // The switch command was also sent without a reply; the next step sends SNRM from
                // walt9600.
                CurrentAcquireState = AcquireState.walt9600;
                CurrentDevice.State = DeviceState.Normal;
            }
            else if (CurrentAcquireState == AcquireState.walt9600)
            {
                // Same UA check as the non-transfer Start branch, now after the port settings have
                // been restored.
                bool success = false;

                if (!noReply)
                {
                    if (DlmsHelper.CheckRecvValid(recv.BytesData))
                    {
                        //HDLC校验帧正常，收到回复
                        DlmsHelper.GetData(recv.BytesData, false, out byte control, out byte[] info);
                        if (DlmsHelper.IsValidUa(control))
                        {
                            //响应正确，进入下一个状态
                            success = true;
                        }
                    }
                }

                if (success)
                {
                    CurrentAcquireState = AcquireState.Connectting;
                    CurrentDevice.State = DeviceState.Normal;
                }
                else
                {
                    Logger?.Detail(CurrentDevice.Config.Name, AcquireAction.Acquire, DataFlowDir.Receive, false, "SNRM error");
                    CurrentDevice.State = DeviceState.Communication;
                    CycleCompleted(true);
                }
            }
            else if (CurrentAcquireState == AcquireState.Connectting)
            {
                bool success = false;
                string result = "reply error";

                if (!noReply)
                {
                    if (DlmsHelper.CheckRecvValid(recv.BytesData))
                    {
                        //HDLC校验帧正常，收到回复
                        DlmsHelper.GetData(recv.BytesData, false, out byte control, out byte[] info);
                        // IsValidAare returns an empty string on success and error text otherwise;
                        // if the reply is missing or fails the frame check, result keeps "reply
                        // error" for the log.
                        result = DlmsHelper.IsValidAare(control, info);
                        if (string.IsNullOrEmpty(result))
                        {
                            //响应正确，进入下一个状态
                            success = true;
                        }
                    }
                }

                if (success)
                {
                    CurrentAcquireState = AcquireState.Initiate;
                    CurrentDevice.State = DeviceState.Normal;
                    // Starts the reads at the first factor of the list.
                    CurrentFactor = 0;//重要
                }
                else
                {
                    Logger?.Detail(CurrentDevice.Config.Name, AcquireAction.Acquire, DataFlowDir.Receive, false, $"AARQ error: {result}");
                    CurrentDevice.State = DeviceState.Communication;
                    CycleCompleted(true);
                }
            }
            else if (CurrentAcquireState == AcquireState.Initiate)
            {
                bool success = false;

                if (!noReply)
                {
                    if (DlmsHelper.CheckRecvValid(recv.BytesData))
                    {
                        //HDLC校验帧正常，收到回复
                        DlmsHelper.GetData(recv.BytesData, false, out byte control, out byte[] info);

                        // A parse failure, or a dictionary without an entry for the empty key,
                        // throws and is caught here, leaving success false.
                        try
                        {
                            //解析收到的因子值
                            Dictionary<string, string> dict = DlmsHelper.GetDataDict(info);
                            CurrentDevice.Factors[CurrentFactor].OriginValue = dict[""];
                            success = true;
                        }
                        catch
                        {
                            Logger?.Detail(CurrentDevice.Config.Name, AcquireAction.Acquire, DataFlowDir.Receive, false, "Parse data error");
                        }
                    }
                }

                if (success)
                {
                    CurrentDevice.State = DeviceState.Normal;
                    // With 3 factors, good reads move CurrentFactor 0, 1, 2, 3; at 3 it is reset
                    // to 0 and the state becomes GetSet, so the next frame is DISC.
                    CurrentFactor++;//重要

                    if (CurrentFactor >= CurrentDevice.Factors.Count)
                    {
                        CurrentFactor = 0;//重要
                        CurrentAcquireState = AcquireState.GetSet;
                    }
                }
                else
                {
                    Logger?.Detail(CurrentDevice.Config.Name, AcquireAction.Acquire, DataFlowDir.Receive, false, "Read data error");
                    // Unlike the session-setup failures, a read failure sets
                    // CommunicationWithAutoReduceInterval; CurrentFactor is left where the read
                    // failed.
                    CurrentDevice.State = DeviceState.CommunicationWithAutoReduceInterval;
                    CycleCompleted(true);
                }
            }
            else if (CurrentAcquireState == AcquireState.GetSet)
            {
                // The DISC reply is not examined, and this is the only branch that completes the
                // cycle with false.
                CurrentDevice.State = DeviceState.Normal;
                CycleCompleted(false);
            }
        }

        /// <summary>
        /// Control is refused here, and the three control members below are empty stubs.
        /// </summary>
        protected override bool CanControl(int factorIndex)
        {
            //不支持遥控
            return false;
        }

        protected override bool ValueValid(int factorIndex, string value)
        {
            //不支持遥控，直接返回
            return false;
        }

        protected override LinkData GetControlCommand(int factorIndex, string value)
        {
            //不支持遥控，直接返回
            return new LinkData();
        }

        protected override void HandleControlResult(ControlInfo info, LinkData recv)
        {
            //不支持遥控，直接返回
        }

        /// <summary>
        /// 临时切换串口参数，修改波特率为300，偶校验，7位数据位，停止位沿用原配置
        /// </summary>
        private void UseTempSerialPortConfiguration()
        {
            try
            {
                // Only the link drive, port name and stop bits are carried over from the current
                // link; baud rate, parity and data bits are fixed for the IEC 1107 exchange.
                var config = new LinkConfig
                {
                    LinkDrive = CurrentLink.Config.LinkDrive,
                };
                config.SetMore("portName", CurrentLink.Config.GetMore<string>("portName", ""));
                config.SetMore("baudRate", "300");
                config.SetMore("parity", "Even");
                config.SetMore("dataBits", "7");
                config.SetMore("stopBits", CurrentLink.Config.GetMore<string>("stopBits", ""));
                CurrentLink.UseTempConfig(config);
            }
            catch
            {
                // Errors are logged and swallowed, so the switch command is still built and sent
                // on whatever settings the port already had.
                Logger?.Detail(CurrentDevice.Config.Name, AcquireAction.Acquire, DataFlowDir.Send, false, "Serial port configuration change error");
            }
        }

        /// <summary>
        /// 与UseTempSerialPortConfiguration成对使用，恢复配置
        /// </summary>
        private void RecoverSerialPortConfiguration()
        {
            // Restores only when TransferProtocol is set, matching UseTempSerialPortConfiguration,
            // which runs only in that case.
            if (TransferProtocol)
            {
                CurrentLink.RecoverConfig();
            }
        }
    }
}
