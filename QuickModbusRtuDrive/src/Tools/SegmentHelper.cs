/*
 * Builds Modbus RTU read frames for a device from its factor list and the parallel list of PLC
 * configs, where plcFactorConfigs[i] describes device.Factors[i], and wraps each frame in a
 * SegmentCommand with a name and the factor indexes its reply covers. In grouped mode,
 * GetAddrSegments sorts readable factors into four storage-format buckets and orders each bucket
 * by start address. It then cuts each bucket into segments, and CalcStartNum turns each segment
 * into the start and count passed to ModbusHelper. In one-by-one mode, each readable factor gets
 * its own frame. Factors marked "WO" never get a read command.
 */
using QuickModbusRtuDrive;
using ScadaBase.AcquireDev;
using ScadaBase.Tools.PLC;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuickModbusRtuDrive.Tools
{
    /// <summary>
    /// PLC分段处理
    /// </summary>
    public class SegmentHelper
    {
        /// <summary>
        /// 创建分段
        /// </summary>
        /// <param name="device">采集设备</param>
        /// <param name="machineAddr">从机地址码</param>
        /// <param name="plcFactorConfigs">plc配置</param>
        /// <param name="oneByOne">是否逐个解析</param>
        /// <returns></returns>
        public static List<SegmentCommand> GetSegmentCommandList(Device device, byte machineAddr, List<PlcFactorConfig> plcFactorConfigs,bool oneByOne)
        {
            // 读取寄存器地址段 按照规则分段生成命令
            if (oneByOne == false)
            {
                // The lists come back as holding registers (format "4"), coils ("0"), input
                // registers ("3") and discrete inputs ("1"). The counter i is shared by all four
                // loops, so name suffixes run 1, 2, 3… across types and stay unique within one
                // device.
                GetAddrSegments(device, plcFactorConfigs,
                    out List<List<IndexFactor>> RegSegments,
                    out List<List<IndexFactor>> CoilSegments,
                    out List<List<IndexFactor>> InputRegSegments, 
                    out List<List<IndexFactor>> DiscreteSegments);
                // 作用于生成 SegmentCommand name 后缀
                int i = 1;
                /*
                    四个生成方法都是这样
                    1.先统计生成相关地址段
                    2.遍历每一个地址段分组 , 因为有数量限制可以能时2个以上
                    3.封装成请求内容数据
                    4.把里面的配置的位置号单独拿出来用作解析
                    5.封装成 SegmentCommand
                 */
                List<SegmentCommand> segmentCommands = new List<SegmentCommand>();
                #region 保持寄存器
                // The name prefix t4 matches the storage format. The index array records which
                // factors the reply must be parsed into. Example: a segment holding factors at
                // start 100 length 2 and start 110 length 4 yields start 100 and num 14.
                foreach (var segment in RegSegments)
                {
                    // 拿到起始位 ，数量  
                    CalcStartNum(segment, plcFactorConfigs, out int start, out int num);
                    // 组装内容体
                    var command = ModbusHelper.ReadMultiRegisterRtu(machineAddr, start, num);
                    // 生成请求分段命令
                    segmentCommands.Add(new SegmentCommand(
                        $"t4_{device.Config.Id}_{i}",
                        segment.Select(p => p.Index).ToArray(),
                        command));
                    // name 中的后缀加1
                    i = i + 1;
                }
                #endregion
                #region 输入寄存器
                // Input register segments use the same 125 limit as holding registers, but are
                // sent with function code 04 under prefix t3.
                foreach (var segment in InputRegSegments)
                {
                    // 拿到起始位 ，数量  
                    CalcStartNum(segment, plcFactorConfigs, out int start, out int num);
                    // 组装内容体
                    var command = ModbusHelper.ReadInputRegisterRtu(machineAddr, start, num);
                    // 生成请求分段命令
                    segmentCommands.Add(new SegmentCommand(
                        $"t3_{device.Config.Id}_{i}",
                        segment.Select(p => p.Index).ToArray(),
                        command));
                    // name 中的后缀加1
                    i = i + 1;
                }
                #endregion
                #region 读写状态类型
                // For coils, num counts single bits, with a segment limit of 2000, and the frame
                // uses function code 01 under prefix t0.
                foreach (var segment in CoilSegments)
                {
                    // 拿到起始位 ，数量  
                    CalcStartNum(segment, plcFactorConfigs, out int start, out int num);
                    // 组装内容体
                    var command = ModbusHelper.ReadMultiCoilRtu(machineAddr, start, num);
                    // 生成请求分段命令
                    segmentCommands.Add(new SegmentCommand(
                        $"t0_{device.Config.Id}_{i}",
                        segment.Select(p => p.Index).ToArray(),
                        command));
                    // name 中的后缀加1
                    i = i + 1;
                }
                #endregion
                #region 只读状态量
                // Discrete inputs are also counted in bits, with limit 2000, function code 02 and
                // prefix t1.
                foreach (var segment in DiscreteSegments)
                {
                    // 拿到起始位 ，数量  
                    CalcStartNum(segment, plcFactorConfigs, out int start, out int num);
                    // 组装内容体
                    var command = ModbusHelper.ReadMultiDiscreteRtu(machineAddr, start, num);
                    // 生成请求分段命令
                    segmentCommands.Add(new SegmentCommand(
                        $"t1_{device.Config.Id}_{i}",
                        segment.Select(p => p.Index).ToArray(),
                        command));
                    // name 中的后缀加1
                    i = i + 1;
                }
                #endregion
                // Commands come out in a fixed type order: holding, input, coil, discrete. Within
                // each type they follow ascending start address, not factor order.
                return segmentCommands;
            }
            // 逐个读取  一个一个因子的生成命令
            else
            {
                // Here the name suffix is the zero-based factor index rather than a running
                // counter, so skipped "WO" factors leave gaps in the numbering.
                List<SegmentCommand> list = new List<SegmentCommand>();
                // 按照顺序遍历
                for (int i = 0; i < device.Factors.Count; i++)
                {
                    var factor = device.Factors[i];
                    // Index i must exist in plcFactorConfigs too; a config list shorter than
                    // device.Factors makes this indexer throw ArgumentOutOfRangeException.
                    var plcCfg = plcFactorConfigs[i];
                    // 如果不是只写的因子
                    if (plcCfg.ReadWrite != "WO")
                    {
                        // If StorageFormat matches none of the cases below, this empty array stays
                        // in place and a SegmentCommand with an empty frame is still added.
                        byte[] command = new byte[0];

                        // 根据因子存储格式  创建命令报文
                        switch (plcCfg.StorageFormat)
                        {
                            case "4":
                                command = ModbusHelper.ReadMultiRegisterRtu(machineAddr, plcCfg.StartAddr, plcCfg.AddrLength);
                                break;
                            case "0":
                                command = ModbusHelper.ReadMultiCoilRtu(machineAddr, plcCfg.StartAddr, plcCfg.AddrLength);
                                break;
                            case "3":
                                command = ModbusHelper.ReadInputRegisterRtu(machineAddr, plcCfg.StartAddr, plcCfg.AddrLength);
                                break;
                            case "1":
                                command = ModbusHelper.ReadMultiDiscreteRtu(machineAddr, plcCfg.StartAddr, plcCfg.AddrLength);
                                break;
                        }

                        // Each command covers exactly one factor, so the reply maps back to index
                        // i alone.
                        var segmentCommand = new SegmentCommand($"t{plcCfg.StorageFormat}_{device.Config.Id}_{i}", new int[] { i }, command);
                        list.Add(segmentCommand);
                    }
                }
                return list;
            }

        }

        /// <summary>
        /// 从设备中获取分段 解析报文数据需要 读取寄存器的地址
        /// </summary>
        /// <param name="device">采集设备</param>
        /// <param name="plcFactorConfigs">plc配置</param>
        /// <param name="RegSegments">保持寄存器的地址段</param>
        /// <param name="CoilSegments">线圈的地址段</param>
        /// <param name="InputRegSegments">输入寄存器的地址段</param>
        /// <param name="DiscreteSegments">离散输入的地址段</param>
        private static void GetAddrSegments(Device device, 
            List<PlcFactorConfig> plcFactorConfigs,
            out List<List<IndexFactor>> RegSegments,
            out List<List<IndexFactor>> CoilSegments,
            out List<List<IndexFactor>> InputRegSegments,
            out List<List<IndexFactor>> DiscreteSegments)
        {
            // tips 存储格式 0，1，3，4

            // 先提取起始地址  和 地址长度
            List<IndexFactor>[] groups = new List<IndexFactor> [4];
            // Bucket slots map storage formats 4, 0, 3, 1 to indexes 0–3, the same order as the
            // out parameters and maxNums.
            for (int i = 0; i < 4; i++)
            {
                groups[i] = new List<IndexFactor>();
            }
            for (int i = 0; i < device.Factors.Count; i++)
            {
                Factor factor = device.Factors[i];
                PlcFactorConfig plcFactor = plcFactorConfigs[i];
                // 非只写的因子 才做解析需要的逻辑，只写的因子只需要被写即可
                if (plcFactor.ReadWrite != "WO")
                {
                    // The IndexFactor keeps position i so later steps can look up the factor's
                    // config through plcFactorConfigs[Index].
                    IndexFactor indexFactor = new IndexFactor(i, factor);
                   // 下标和因子 放进对应寄存器类型的list里面 0 线圈，1离散，3输入寄存器，4保持寄存器
                   switch (plcFactor.StorageFormat)
                   {
                       case "4":
                           groups[0].Add(indexFactor);
                           break;
                       case "0":
                           groups[1].Add(indexFactor);
                           break;
                       case "3":
                           groups[2].Add(indexFactor);
                           break;
                       case "1":
                           groups[3].Add(indexFactor);
                           break;
                   }
                }
            }
            // Sorting by start address is what lets the split below grow a segment forward from
            // its first factor.
            for (int i = 0; i < 4; i++)
            {
                // 按照起始地址 进行排序
                groups[i].Sort(delegate (IndexFactor if1, IndexFactor if2) { 
                    // Subtracting start addresses gives ascending order. List.Sort is not stable,
                    // so factors with equal starts may swap.
                    return plcFactorConfigs[if1.Index].StartAddr- plcFactorConfigs[if2.Index].StartAddr ;
                });
            }
            // 开始按照段落规则进行段落划分
            int[] maxNums = new int[]
            {
                125,2000,125,2000
            };
            // maxNums caps a segment's span at 125 registers for holding and input registers and
            // at 2000 bits for coils and discrete inputs.
            List<List<IndexFactor>>[] result = new List<List<IndexFactor>>[4];
            for (int i = 0; i < 4; i++)
            {
                result[i] = new List<List<IndexFactor>>();
                // Starting far below any address makes the first factor fail the span test, so it
                // always opens the first segment. Example: start 0, length 2 gives 0 + 2 + 10000 =
                // 10002, which is over 125.
                int curStart = -10000;
                for (int j = 0; j < groups[i].Count; j++)
                {
                    PlcFactorConfig plcFactor = plcFactorConfigs[groups[i][j].Index];
                    int factorStartAddr = plcFactor.StartAddr;
                    int factorAddrLength = plcFactor.AddrLength;
                    // 如果当前段落累积 已经大于最大值
                    if (factorStartAddr + factorAddrLength - curStart > maxNums[i])
                    {
                        // 新开段
                        result[i].Add(new List<IndexFactor>());
                        // The segment is anchored at its first factor's start. Example with limit
                        // 125 and factors (0,10), (100,20), (120,10): 100 + 20 − 0 = 120, so the
                        // second factor joins. For the third, 120 + 10 − 0 = 130, so it opens a
                        // new segment at 120.
                        curStart = factorStartAddr;
                    }
                    // The factor goes into the newest segment, which exists because the first
                    // factor of each bucket always opens one.
                    result[i][result[i].Count - 1].Add(groups[i][j]);
                }
            }
            // 最后赋值返回
            RegSegments = result[0];
            // Buckets with no readable factors return empty lists, so their loops in
            // GetSegmentCommandList add nothing.
            CoilSegments = result[1];
            InputRegSegments = result[2];
            DiscreteSegments = result[3];
        }


        /// <summary>
        /// 计算段开始位，读取数量
        /// </summary>
        /// <param name="segment">段</param>
        /// <param name="plcFactorConfigs">plc配置</param>
        /// <param name="start">开始位</param>
        /// <param name="num">读取数量</param>
        private static void CalcStartNum(List<IndexFactor> segment, List<PlcFactorConfig> plcFactorConfigs, out int start, out int num)
        {
            ////// 计算内容部分  开始位和数量
            ////// 开始位 区间第一个的开始
            start = plcFactorConfigs[segment[0].Index].StartAddr;
            ////// 数量 用最后一个因子的开始位+数量-在之前算好的开始位
            int lastIndex = segment[segment.Count - 1].Index;
            var lastFactor = plcFactorConfigs[lastIndex];
            // The count runs from the segment start to the end of the last factor in sorted order,
            // so address gaps between factors are read as well. Example: start 100, last factor at
            // 110 with length 4 gives num 14.
            num = lastFactor.StartAddr + lastFactor.AddrLength - start;
        }
    }
}
