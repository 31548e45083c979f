/*
 * Runs an IEC 60870-5-104 master session over the device link. HandleSendData steps through a
 * string-keyed state machine: it sends STARTDT, then a general interrogation ASDU, waits for the
 * answers and repeats after CycleWaitTime. HandleReceivedData rebuilds frames from the byte
 * stream, moves that same SendState forward, and writes decoded point values into the factors
 * found through AddrIndexDict. Control builds one command I-frame per call. The polling and
 * Control both draw from SendNo, every received I-frame advances RecvNo, and each outgoing I- or
 * S-frame carries RecvNo as its acknowledgement; LinkReconnect resets this shared state when the
 * link reconnects.
 */
using System;
using System.Collections.Generic;
using Iec104Drive.Tools;
using ScadaBase.AcquireDev;
using ScadaBase.AcquireDrive;
using ScadaBase.Interact;
using ScadaBase.Common;
using ScadaBase.Link;
using ScadaBase.Tools.PLC;
using ScadaBase.Tools.Code;

namespace AcquireDrives
{
    public class Iec104Drive : IsolateSendRecvAcquireDriveBase
    {
        /// <summary>
        /// Common address of the ASDU, read from the slaveAddr setting with a default of 1.
        /// Outgoing ASDUs carry it. Incoming I-frames with another address still advance RecvNo but
        /// are not decoded.
        /// </summary>
        private ushort SlaveAddr;

        /// <summary>
        /// Maps an information object address to the index of the factor in CurrentDevice.Factors
        /// that receives its value.
        /// </summary>
        private Dictionary<int, int> AddrIndexDict;

        /// <summary>
        /// Current step of the cycle: Start, StartWait, Active, ActiveWait, Receive or ToActive.
        /// Both the send path and the receive path write it.
        /// </summary>
        private string SendState;
        /// <summary>
        /// Bytes received but not yet consumed as a whole frame; null when nothing is pending.
        /// </summary>
        private byte[] RemainBytes;
        /// <summary>
        /// Tick at which the pending STARTDT or interrogation was sent; the wait states measure
        /// their timeouts from it.
        /// </summary>
        private long BeginWait;
        /// <summary>
        /// Tick at which the pause before the next interrogation began.
        /// </summary>
        private long IntervalBegin;

        /// <summary>
        /// Sequence numbers are kept already shifted left by one bit, as they sit in the control
        /// field, so each frame moves them by 2 and ushort wrap-around stays on even values.
        /// </summary>
        private ushort SendNo;
        private ushort RecvNo;

        protected override void InitializeConfig()
        {
            SlaveAddr = (ushort)this.CurrentDevice.Config.GetMore("slaveAddr", 1);
            AddrIndexDict = new Dictionary<int, int>();
            // Builds the lookup once, so values arriving later cost one dictionary probe per
            // object.
            for (int i = 0; i < this.CurrentDevice.Factors.Count; i++)
            {
                var addr = this.CurrentDevice.Factors[i].Config.GetMore("addr", 0);
                // When two factors share an addr, the first keeps the entry and the later ones
                // never receive values.
                if (!AddrIndexDict.ContainsKey(addr))
                {
                    AddrIndexDict.Add(addr, i);
                }
            }
        }

        protected override void InitializeOther()
        {
            // Registers LinkReconnect so a reconnect resets the session; setting Start makes the
            // first send pass issue STARTDT.
            this.CurrentLink.AddReconnectCallback(LinkReconnect);
            SendState = "Start";
        }

        /// <summary>
        /// A new connection restarts the sequence numbers from zero, drops the bytes of a partial
        /// frame from the old connection and sends STARTDT again.
        /// </summary>
        private void LinkReconnect()
        {
            SendNo = 0;
            RecvNo = 0;
            RemainBytes = null;
            SendState = "Start";
        }

        protected override void HandleSendData(long nowTicks)
        {
            if (SendState == "Start")
            {
                // STARTDT activation as a U-frame; the peer only starts data transfer after
                // confirming it.
                var frame = Iec104Helper.GetFrameU(CommandType.START);
                this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.SendCommand, DataFlowDir.Send, true, frame.ByteArrayToString());
                this.CurrentLink.Send(new LinkData(frame));
                SendState = "StartWait";
                this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.SendCommand, DataFlowDir.Response, true, this.SendState);
                // Starts the StartWait timeout; the confirmation itself is recognised in
                // HandleReceivedData.
                BeginWait = nowTicks;
            }
            else if (SendState == "StartWait")
            {
                // Counted in the same ticks as DateTime.Now.Ticks (100 ns), 50,000,000 is 5
                // seconds. Without a confirmation the device is marked Fault and STARTDT is sent
                // again on the next pass.
                if (nowTicks - BeginWait > 50000000L)
                {
                    this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.SendCommand, DataFlowDir.Receive, false, "Fail to connect");
                    this.CurrentDevice.State = DeviceState.Fault;
                    SendState = "Start";
                    this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.SendCommand, DataFlowDir.Response, true, this.SendState);
                }
            }
            else if (SendState == "ToActive")
            {
                // CycleWaitTime is compared directly with a tick difference, so it is expressed in
                // ticks.
                if (nowTicks - IntervalBegin > this.CycleWaitTime)
                {
                    SendState = "Active";
                    this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.SendCommand, DataFlowDir.Response, true, this.SendState);
                }
            }
            else if (SendState == "Active")
            {
                // Interrogation ASDU: a single object with address 0 followed by the qualifier
                // byte 20, cause Active, addressed to SlaveAddr.
                var asdu = Iec104Helper.GetAsdu(SlaveAddr, TypeIdentity.Summon, false, 1, TransferReason.Active, new byte[] { 0, 0, 0, 20 });
                // Stamps the current SendNo and acknowledges everything up to RecvNo, then
                // advances SendNo by 2 through the ref parameter.
                var frame = Iec104Helper.GetFrameI(ref SendNo, RecvNo, asdu);
                this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.SendCommand, DataFlowDir.Send, true, frame.ByteArrayToString());
                this.CurrentLink.Send(new LinkData(frame));
                SendState = "ActiveWait";
                BeginWait = nowTicks;
                this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.SendCommand, DataFlowDir.Response, true, this.SendState);
            }
            else if (SendState == "ActiveWait")
            {
                // 200,000,000 ticks is 20 seconds. On timeout the device goes to Fault and the
                // interrogation is sent again without repeating STARTDT.
                if (nowTicks - BeginWait > 200000000L)
                {
                    this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.SendCommand, DataFlowDir.Receive, false, "Fail to active");
                    this.CurrentDevice.State = DeviceState.Fault;
                    SendState = "Active";
                    this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.SendCommand, DataFlowDir.Response, true, this.SendState);
                }
            }
            else if (SendState == "Receive")
            {
                // Reached after an activation confirmation or a data frame. If data keeps arriving
                // during ToActive, the state returns to Receive, so the pause restarts on the next
                // pass.
                SendState = "ToActive";
                IntervalBegin = DateTime.Now.Ticks;
            }
        }

        /// <summary>
        /// Checks the value against the factor's dataType first. An unknown dataType builds no
        /// ASDU, sends nothing, and answers Unable.
        /// </summary>
        public override void Control(int factorIndex, string value, Action<ControlResult> response)
        {
            // factorIndex must be a valid index into Factors. addr becomes the object address in
            // the command, and dataType, defaulting to floatValue, selects both the check and the
            // ASDU type.
            Factor factor = this.CurrentDevice.Factors[factorIndex];
            var addr = factor.Config.GetMore("addr", 0);
            var dataType = factor.Config.GetMore("dataType", "floatValue");
            
            if (dataType == "singlePoint")
            {
                if (value != "0" && value != "1")
                {
                    // 数据无效
                    response(ControlResult.IllegalData);
                    this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.ControlCommand, DataFlowDir.Send, false, "Should be 0/1");
                    return;
                }
            }
            else if (dataType == "doublePoint")
            {
                if (value != "0" && value != "1" && value != "2" && value != "3")
                {
                    // 数据无效
                    response(ControlResult.IllegalData);
                    this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.ControlCommand, DataFlowDir.Send, false, "Should be 0/1/2/3");
                    return;
                }
            }
            else if (dataType == "normalizeValue" || dataType == "integerValue")
            {
                // The range check is left to IsNumber; the message quotes the short range that
                // Convert.ToInt16 further down has to hold.
                if (!value.IsNumber("Signed"))
                {
                    // 数据无效
                    response(ControlResult.IllegalData);
                    this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.ControlCommand, DataFlowDir.Send, false, $"Should between {short.MinValue} and {short.MaxValue}");
                    return;
                }
            }
            else if (dataType == "normalizeValueUnsigned" || dataType == "integerValueUnsigned")
            {
                if (!value.IsNumber("Unsigned"))
                {
                    // 数据无效
                    response(ControlResult.IllegalData);
                    this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.ControlCommand, DataFlowDir.Send, false, $"Should between {ushort.MinValue} and {ushort.MaxValue}");
                    return;
                }
            }
            else if (dataType == "floatValue")
            {
                if (!value.IsNumber())
                {
                    // 数据无效
                    response(ControlResult.IllegalData);
                    this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.ControlCommand, DataFlowDir.Send, false, "Should be number");
                    return;
                }
            }
            
            byte[] asdu = null;
            
            if (dataType == "singlePoint")
            {
                // Single and double commands: a 3-byte object address plus one command byte that
                // is the value itself, so every other bit of that byte is zero. For example, addr
                // 5 and value "1" give the bytes 05 00 00 01.
                byte[] dataBytes = new byte[4];
                Array.Copy(Iec104Helper.FromAddr3(addr), dataBytes, 3);
                dataBytes[3] = byte.Parse(value);
                asdu = Iec104Helper.GetAsdu(SlaveAddr, TypeIdentity.ControlSinglePoint, false, 1, TransferReason.Active, dataBytes);
            }
            else if (dataType == "doublePoint")
            {
                byte[] dataBytes = new byte[4];
                Array.Copy(Iec104Helper.FromAddr3(addr), dataBytes, 3);
                dataBytes[3] = byte.Parse(value);
                asdu = Iec104Helper.GetAsdu(SlaveAddr, TypeIdentity.ControlDoublePoint, false, 1, TransferReason.Active, dataBytes);
            }
            else if (dataType == "normalizeValue")
            {
                // Normalized and scaled commands: a 3-byte address, the two BitConverter bytes of
                // the short, then a zero qualifier byte.
                byte[] dataBytes = new byte[6];
                Array.Copy(Iec104Helper.FromAddr3(addr), dataBytes, 3);
                Array.Copy(BitConverter.GetBytes(Convert.ToInt16(value)), 0, dataBytes, 3, 2);
                dataBytes[5] = 0;
                asdu = Iec104Helper.GetAsdu(SlaveAddr, TypeIdentity.ControlNormalizeValue, false, 1, TransferReason.Active, dataBytes);
            }
            else if (dataType == "integerValue")
            {
                byte[] dataBytes = new byte[6];
                Array.Copy(Iec104Helper.FromAddr3(addr), dataBytes, 3);
                Array.Copy(BitConverter.GetBytes(Convert.ToInt16(value)), 0, dataBytes, 3, 2);
                dataBytes[5] = 0;
                asdu = Iec104Helper.GetAsdu(SlaveAddr, TypeIdentity.ControlIntegerValue, false, 1, TransferReason.Active, dataBytes);
            }
            else if (dataType == "normalizeValueUnsigned")
            {
                byte[] dataBytes = new byte[6];
                Array.Copy(Iec104Helper.FromAddr3(addr), dataBytes, 3);
                // Unsigned variants reuse the signed ASDU types and send the ushort's two bytes
                // unchanged, so 65535 goes out as the same bits as -1.
                Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(value)), 0, dataBytes, 3, 2);
                dataBytes[5] = 0;
                asdu = Iec104Helper.GetAsdu(SlaveAddr, TypeIdentity.ControlNormalizeValue, false, 1, TransferReason.Active, dataBytes);
            }
            else if (dataType == "integerValueUnsigned")
            {
                byte[] dataBytes = new byte[6];
                Array.Copy(Iec104Helper.FromAddr3(addr), dataBytes, 3);
                Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(value)), 0, dataBytes, 3, 2);
                dataBytes[5] = 0;
                asdu = Iec104Helper.GetAsdu(SlaveAddr, TypeIdentity.ControlIntegerValue, false, 1, TransferReason.Active, dataBytes);
            }
            else if (dataType == "floatValue")
            {
                // Float commands: a 3-byte address, the four bytes of the single, then a zero
                // qualifier byte.
                byte[] dataBytes = new byte[8];
                Array.Copy(Iec104Helper.FromAddr3(addr), dataBytes, 3);
                Array.Copy(BitConverter.GetBytes(Convert.ToSingle(value)), 0, dataBytes, 3, 4);
                dataBytes[7] = 0;
                asdu = Iec104Helper.GetAsdu(SlaveAddr, TypeIdentity.ControlFloatValue, false, 1, TransferReason.Active, dataBytes);
            }

            // asdu stays null only when dataType matched none of the branches above.
            if (asdu != null)
            {
                // Success is reported as soon as the frame is handed to the link. The peer's
                // confirmation only receives an S-frame later in HandleReceivedData and is not
                // tied to this response.
                var frame = Iec104Helper.GetFrameI(ref SendNo, RecvNo, asdu);
                this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.ControlCommand, DataFlowDir.Send, true, frame.ByteArrayToString());
                this.CurrentLink.Send(new LinkData(frame));
                response(ControlResult.Success);
            }
            else
            {
                response(ControlResult.Unable);
            }
        }

        protected override void HandleReceivedData(LinkData recv)
        {
            // Appends the new bytes to any partial frame left from earlier reads, so a frame split
            // across reads is decoded once it is complete.
            if (RemainBytes == null)
            {
                RemainBytes = recv.BytesData;
            }
            else
            {
                byte[] bytes = new byte[RemainBytes.Length + recv.BytesData.Length];
                Array.Copy(RemainBytes, bytes, RemainBytes.Length);
                Array.Copy(recv.BytesData, 0, bytes, RemainBytes.Length, recv.BytesData.Length);
                RemainBytes = bytes;
            }
            
            // Needs at least three bytes: the start byte, the length byte and the first control
            // byte. Each pass consumes exactly one frame of length byte + 2 bytes; for example, 68
            // 04 43 00 00 00 has len 4 and spans 6 bytes.
            while (RemainBytes != null && RemainBytes.Length > 2)
            {
                // The start byte at index 0 is not examined; the length byte alone sets where the
                // frame ends.
                var len = RemainBytes[1];
                // Incomplete frame: keep the bytes and wait for the next read.
                if (RemainBytes.Length < len + 2)
                {
                    break;
                }
                else
                {
                    try
                    {
                        // 0x0B in the first control byte is the STARTDT confirmation. The session
                        // moves straight to Active, so the next send pass issues an interrogation.
                        if (RemainBytes[2] == 0x0B)
                        {
                            SendState = "Active";
                            this.CurrentDevice.State = DeviceState.Normal;
                            this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.SendCommand, DataFlowDir.Response, true, this.SendState);
                        }
                        else if (RemainBytes[2] == 0x43)
                        {
                            var frame = Iec104Helper.GetFrameU(CommandType.TESTER_Confirm);
                            this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.SendCommand, DataFlowDir.Send, true, frame.ByteArrayToString());
                            this.CurrentLink.Send(new LinkData(frame));
                        }
                        else if ((RemainBytes[2] & 0x1) == 0x1)
                        {
                            // S
                        }
                        else if ((RemainBytes[2] & 0x1) == 0)
                        {
                            // 数据
                            int frameEnd = len + 2;
                            // An I-frame needs 12 bytes before any object: 6 APCI bytes plus type,
                            // qualifier, two cause bytes and two address bytes.
                            if (frameEnd < 12)
                            {
                                throw new FormatException($"Frame too short: {len}");
                            }
                            byte type = RemainBytes[6];
                            byte sqNumber = RemainBytes[7];
                            // The cause is read as two bytes, so the originator address lands in
                            // the high byte. The tests for 7 and 10 below only match when that
                            // byte is zero.
                            var reason = BitConverter.ToUInt16(RemainBytes, 8);
                            var slaveAddr = BitConverter.ToUInt16(RemainBytes, 10);
                            // Every I-frame counts toward the receive number, whatever its
                            // common address.
                            RecvNo += 2;
                            // For frames with another common address, the only effect is the
                            // RecvNo increment above; no S-frame is sent.
                            if (slaveAddr == this.SlaveAddr)
                            {
                                if (type is 0x64) // 召唤命令
                                {
                                    // Activation confirmation: Receive ends ActiveWait, and an
                                    // S-frame acknowledges up to RecvNo.
                                    if (reason is 7) // 激活确认
                                    {
                                        SendState = "Receive";
                                        this.CurrentDevice.State = DeviceState.Normal;
                                        this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.SendCommand, DataFlowDir.Response, true, this.SendState);
                                        var frame = Iec104Helper.GetFrameS(RecvNo);
                                        this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.SendCommand, DataFlowDir.Send, true, frame.ByteArrayToString());
                                        this.CurrentLink.Send(new LinkData(frame));
                                    }
                                    else if (reason is 10) // 激活终止
                                    {
                                        // Activation termination: the interrogation is finished,
                                        // so the pause before the next one starts here directly.
                                        SendState = "ToActive";
                                        IntervalBegin = DateTime.Now.Ticks;
                                        this.CurrentDevice.State = DeviceState.Normal;
                                        this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.SendCommand, DataFlowDir.Response, true, this.SendState);
                                        var frame = Iec104Helper.GetFrameS(RecvNo);
                                        this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.SendCommand, DataFlowDir.Send, true, frame.ByteArrayToString());
                                        this.CurrentLink.Send(new LinkData(frame));
                                    }
                                }
                                else
                                {
                                    if (type is 0x01 or 0x03 or 0x09 or 0x0B or 0x0D) // 单点，双点，规一化，整数，浮点
                                    {
                                        // Leaving ActiveWait here keeps the 20-second
                                        // interrogation timeout from firing while data is still
                                        // arriving.
                                        SendState = "Receive";
                                        // With SQ 1 one starting address is followed by
                                        // consecutive values; with SQ 0 each value carries its own
                                        // 3-byte address.
                                        Iec104Helper.GetSqNumber(sqNumber, out var SQ, out var number);
                                        int index = 12;
                                        // Bytes per value including the quality byte: 1 for single
                                        // and double point, 3 for normalized and scaled (2 + 1), 5
                                        // for float (4 + 1).
                                        int elementSize = type is 0x01 or 0x03 ? 1 : (type is 0x0D ? 5 : 3);
                                        // Example: SQ 0 with 2 floats needs 2 × (3 + 5) = 16
                                        // bytes, so frameEnd must be at least 28; SQ 1 with 3
                                        // normalized values needs 3 + 3 × 3 = 12. Checking this
                                        // before decoding keeps every read inside the frame.
                                        int required = SQ == 0 ? number * (3 + elementSize) : 3 + number * elementSize;
                                        if (index + required > frameEnd)
                                        {
                                            throw new FormatException($"Frame length mismatch: {len}");
                                        }
                                        if (SQ == 0)
                                        {
                                            for (int i = 0; i < number; i++)
                                            {
                                                var addr = Iec104Helper.ToAddr3(RemainBytes, index);
                                                index += 3;
                                                if (type is 0x01 or 0x03)
                                                {
                                                    // The whole byte is passed on as the value, quality
                                                    // bits included.
                                                    var value = RemainBytes[index];
                                                    index++;
                                                    SetFactorValue(addr, value.ToString(), reason);
                                                }
                                                else if (type is 0x09)
                                                {
                                                    // Reads the first two bytes as a signed short and
                                                    // steps over the quality byte.
                                                    var value = BitConverter.ToInt16(RemainBytes, index);
                                                    index += 3;
                                                    SetFactorValue(addr, value.ToString(), reason);
                                                }
                                                else if (type is 0x0B)
                                                {
                                                    var value = BitConverter.ToInt16(RemainBytes, index);
                                                    index += 3;
                                                    SetFactorValue(addr, value.ToString(), reason);
                                                }
                                                else if (type is 0x0D)
                                                {
                                                    // Reads four bytes as a single and steps over the
                                                    // quality byte.
                                                    var value = BitConverter.ToSingle(RemainBytes, index);
                                                    index += 5;
                                                    SetFactorValue(addr, value.ToString(), reason);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            var addr = Iec104Helper.ToAddr3(RemainBytes, index);
                                            index += 3;
                                            for (int i = 0; i < number; i++)
                                            {
                                                if (type is 0x01 or 0x03)
                                                {
                                                    var value = RemainBytes[index];
                                                    index++;
                                                    // Consecutive values take the addresses addr, addr +
                                                    // 1, addr + 2 and so on.
                                                    SetFactorValue(addr + i, value.ToString(), reason);
                                                }
                                                else if (type is 0x09)
                                                {
                                                    var value = BitConverter.ToInt16(RemainBytes, index);
                                                    index += 3;
                                                    SetFactorValue(addr + i, value.ToString(), reason);
                                                }
                                                else if (type is 0x0B)
                                                {
                                                    var value = BitConverter.ToInt16(RemainBytes, index);
                                                    index += 3;
                                                    SetFactorValue(addr + i, value.ToString(), reason);
                                                }
                                                else if (type is 0x0D)
                                                {
                                                    var value = BitConverter.ToSingle(RemainBytes, index);
                                                    index += 5;
                                                    SetFactorValue(addr + i, value.ToString(), reason);
                                                }
                                            }
                                        }
                                        // 发送确认
                                        var frame = Iec104Helper.GetFrameS(RecvNo);
                                        this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.SendCommand, DataFlowDir.Send, true, frame.ByteArrayToString());
                                        this.CurrentLink.Send(new LinkData(frame));
                                        // A successfully decoded data frame also clears an earlier
                                        // Fault.
                                        this.CurrentDevice.State = DeviceState.Normal;
                                    }
                                    else if (type is 0x2D or 0x2E or 0x30 or 0x31 or 0x32) // 控制确认帧
                                    {
                                        // Command confirmations are only acknowledged; Control has
                                        // already answered its caller.
                                        var frame = Iec104Helper.GetFrameS(RecvNo);
                                        this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.ControlCommand, DataFlowDir.Send, true, frame.ByteArrayToString());
                                        this.CurrentLink.Send(new LinkData(frame));
                                    }
                                    else if (type is 0x67) // 时钟同步命令
                                    {
                                        var frame = Iec104Helper.GetFrameS(RecvNo);
                                        this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.ControlCommand, DataFlowDir.Send, true, frame.ByteArrayToString());
                                        this.CurrentLink.Send(new LinkData(frame));
                                        this.CurrentDevice.State = DeviceState.Normal;
                                    }
                                    else
                                    {
                                        // Unsupported types have still advanced RecvNo, but they
                                        // get no S-frame here.
                                        this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.SendCommand, DataFlowDir.Response, false, $"Unsupported type: {type:X2}");
                                    }
                                }
                            }
                        }
                        else
                        {
                            this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.SendCommand, DataFlowDir.Response, false, $"Unsupported frame: {RemainBytes[2]:X2}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A malformed frame marks the device ResolveFault instead of ending the
                        // loop.
                        this.Logger?.Detail(this.CurrentDevice.Config.Name, AcquireAction.SendCommand, DataFlowDir.Response, false, ex.Message);
                        this.CurrentDevice.State = DeviceState.ResolveFault;
                    }
                    finally
                    {
                        // Runs even after an exception, so the offending frame is always dropped
                        // and decoding resumes at the next one.
                        var remain = RemainBytes.Length - (len + 2);
                        if (remain == 0)
                        {
                            // null rather than an empty array, so the next read takes its bytes as
                            // they are.
                            this.RemainBytes = null;
                        }
                        else
                        {
                            byte[] bts = new byte[remain];
                            Array.Copy(RemainBytes, len + 2, bts, 0, remain);
                            RemainBytes = bts;
                        }
                    }
                }
            }
        }

        private void SetFactorValue(int addr, string value, int reason)
        {
            // Values for addresses that no factor is configured with are dropped.
            if (AddrIndexDict.ContainsKey(addr))
            {
                var factorIndex = AddrIndexDict[addr];
                var factor = this.CurrentDevice.Factors[factorIndex];
                var dataType = factor.Config.GetMore("dataType", "floatValue");
                if (dataType == "normalizeValueUnsigned" || dataType == "integerValueUnsigned")
                {
                    // For unsigned types the signed text is turned back into the unsigned reading
                    // of the same 16 bits; for example, -1 becomes 65535.
                    value = ((ushort)short.Parse(value)).ToString();
                }
                factor.OriginValue = value;
                // InnerData receives the cause of transmission as a decimal number, originator
                // byte included.
                factor.InnerData = reason.ToString();
            }
        }
    }
}
