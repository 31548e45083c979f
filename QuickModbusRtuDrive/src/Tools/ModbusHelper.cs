using ScadaBase.AcquireDev;
using System;
using System.Collections.Generic;
using System.Text;

namespace QuickModbusRtuDrive.Tools
{
    /// <summary>
    /// 报文帮助类
    /// </summary>
    public class ModbusHelper
    {
        #region 03 读保持寄存器值
        /// <summary>
        /// Rtu 读多个寄存器
        /// </summary>
        /// <param name="machineAddr">从站地址码</param>
        /// <param name="startAddr">起始位</param>
        /// <param name="num">数量</param>
        /// <returns></returns>
        public static byte[] ReadMultiRegisterRtu(byte machineAddr, int startAddr, int num)
        {
            // An RTU read request is always 8 bytes: the station address, the 5-byte core and the
            // 2-byte CRC.
            return FormRtuCommand(machineAddr, ReadMultiRegister(startAddr, num));
        }

        /// <summary>
        /// Tcp 读多个寄存器
        /// </summary>
        /// <param name="unitID">单元标识</param>
        /// <param name="startAddr">起始位</param>
        /// <param name="num">数量</param>
        /// <returns></returns>
        public static byte[] ReadMultiRegisterTcp(byte unitID, int transactionID, int startAddr, int num)
        {
            return FormTcpCommand(unitID, transactionID, ReadMultiRegister(startAddr, num));
        }

        /// <summary>
        /// Ascii 读多个寄存器
        /// </summary>
        /// <param name="machineAddr">从站地址码</param>
        /// <param name="startAddr">起始位</param>
        /// <param name="num">数量</param>
        /// <returns></returns>
        public static byte[] ReadMultiRegisterAscii(byte machineAddr, int startAddr, int num)
        {
            return FormAsciiCommand(machineAddr, ReadMultiRegister(startAddr, num));
        }

        /// <summary>
        /// 三种通用模式 读多个寄存器 核心
        /// </summary>
        /// <param name="startAddr">起始位</param>
        /// <param name="num">数量</param>
        private static byte[] ReadMultiRegister(int startAddr, int num)
        {
            // The core is the function code, then the start address and the count, each
            // big-endian. For example, startAddr 0x0102 and num 10 give 03 01 02 00 0A. Only the
            // low 16 bits of each int reach the frame.
            byte[] packet = new byte[5];
            packet[0] = 0x03; // 03功能码       1
            // 写入起始位                       2
            packet[1] = (byte)((startAddr >> 8) & 0xFF);
            packet[2] = (byte)(startAddr & 0xFF);
            // 写入数量                         2
            packet[3] = (byte)((num >> 8) & 0xFF);
            packet[4] = (byte)(num & 0xFF);
            return packet;
        }
        #endregion


        #region 06 写单个寄存器值
        /// <summary>
        /// Rtu 写一个寄存器
        /// </summary>
        /// <param name="machineAddr">从站地址码</param>
        /// <param name="addr">地址</param>
        /// <param name="values">值    两个字节组成</param>
        /// <returns></returns>
        public static byte[] WriteOneRegisterRtu(byte machineAddr, int addr, params byte[] values)
        {
            return FormRtuCommand(machineAddr, WriteOneRegister(addr, values));
        }

        /// <summary>
        /// Tcp 写一个寄存器    
        /// </summary>
        /// <param name="unitID">单元标识</param>
        /// <param name="addr">地址</param>
        /// <param name="values">值    两个字节组成</param>
        /// <returns></returns>
        public static byte[] WriteOneRegisterTcp(byte unitID, int transactionID, int addr, params byte[] values)
        {
            return FormTcpCommand(unitID, transactionID, WriteOneRegister(addr, values));
        }

        /// <summary>
        /// Ascii 写一个寄存器
        /// </summary>
        /// <param name="machineAddr">从站地址码</param>
        /// <param name="addr">地址</param>
        /// <param name="values">值    两个字节组成</param>
        /// <returns></returns>
        public static byte[] WriteOneRegisterAscii(byte machineAddr, int addr, params byte[] values)
        {
            return FormAsciiCommand(machineAddr, WriteOneRegister(addr, values));
        }

        /// <summary>
        /// 三种通用模式 写一个寄存器 核心
        /// </summary>
        /// <param name="addr">地址</param>
        /// <param name="values">值    两个字节组成</param>
        /// <returns></returns>
        private static byte[] WriteOneRegister(int addr, params byte[] values)
        {
            // Only values[0] and values[1] are sent, high byte first, so the caller must pass at
            // least two bytes.
            byte[] packet = new byte[5];
            packet[0] = 0x06; // 06功能码     1
            // 从站数据区的写入地址         2
            packet[1] = (byte)((addr >> 8) & 0xFF);
            packet[2] = (byte)(addr & 0xFF);
            // 2字节内容
            packet[3] = values[0];
            packet[4] = values[1];
            return packet;
        }
        #endregion


        #region 16 写多个寄存器
        /// <summary>
        /// Rtu 写多个寄存器值
        /// </summary>
        /// <param name="machineAddr">从站地址码</param>
        /// <param name="startAddr">起始位地址</param>
        /// <param name="regNum">寄存器个数</param>
        /// <param name="values">要写入的内容按照两个字节一个寄存器顺序</param>
        public static byte[] WriteMultiRegisterRtu(byte machineAddr, int startAddr, int regNum, params byte[] values)
        {
            return FormRtuCommand(machineAddr, WriteMultiRegister(startAddr, regNum, values));
        }

        /// <summary>
        /// Tcp 写多个寄存器值
        /// </summary>
        /// <param name="unitID">单元标识</param>
        /// <param name="startAddr">起始位地址</param>
        /// <param name="regNum">寄存器个数</param>
        /// <param name="values">要写入的内容按照两个字节一个寄存器顺序</param>
        public static byte[] WriteMultiRegisterTcp(byte unitID, int transactionID, int startAddr, int regNum, params byte[] values)
        {
            return FormTcpCommand(unitID, transactionID, WriteMultiRegister(startAddr, regNum, values));
        }

        /// <summary>
        /// Ascii 写多个寄存器值
        /// </summary>
        /// <param name="machineAddr">从站地址码</param>
        /// <param name="startAddr">起始位地址</param>
        /// <param name="regNum">寄存器个数</param>
        /// <param name="values">要写入的内容按照两个字节一个寄存器顺序</param>
        public static byte[] WriteMultiRegisterAscii(byte machineAddr, int startAddr, int regNum, params byte[] values)
        {
            return FormAsciiCommand(machineAddr, WriteMultiRegister(startAddr, regNum, values));
        }

        /// <summary>
        /// 三种通用模式 写多个寄存器 核心
        /// </summary>
        /// <param name="startAddr">起始位地址</param>
        /// <param name="regNum">寄存器个数</param>
        /// <param name="values">要写入的内容按照两个字节一个寄存器顺序</param>
        /// <returns></returns>
        private static byte[] WriteMultiRegister(int startAddr, int regNum, params byte[] values)
        {
            // There are 6 fixed bytes (function code, start address, register count, byte count),
            // and then values is copied verbatim. values is expected to hold two bytes per
            // register.
            byte[] packet = new byte[6 + values.Length];
            packet[0] = 0x10; // 16功能码         1
            // 起始地址                             2
            packet[1] = (byte)((startAddr >> 8) & 0xFF);
            packet[2] = (byte)(startAddr & 0xFF);
            //寄存器个数                            2
            packet[3] = 0 & 0xFF;      // 高位暂时写死0（考虑寄存器个数<255的情况比较多）
            packet[4] = (byte)(regNum & 0xFF);      // 低位寄存器个数
            //字节数                                1
            packet[5] = (byte)((regNum * 2) & 0xFF);  // 寄存器个数*2=字节数
            //两个字节一个寄存器                     自定义长度
            for (int i = 0; i < values.Length; i++)
            {
                packet[6 + i] = values[i];
            }
            return packet;
        }

        #endregion

        #region 01 读线圈的值
        /// <summary>
        /// Rtu 读多个线圈值
        /// </summary>
        /// <param name="machineAddr">从站地址码</param>
        /// <param name="startAddr">起始位</param>
        /// <param name="num">数量</param>
        /// <returns></returns>
        public static byte[] ReadMultiCoilRtu(byte machineAddr, int startAddr, int num)
        {
            return FormRtuCommand(machineAddr, ReadMultiCoil(startAddr, num));
        }

        /// <summary>
        /// Tcp 读多个线圈值
        /// </summary>
        /// <param name="unitID">单元标识</param>
        /// <param name="startAddr">起始位</param>
        /// <param name="num">数量</param>
        /// <returns></returns>
        public static byte[] ReadMultiCoilTcp(byte unitID, int transactionID, int startAddr, int num)
        {
            return FormTcpCommand(unitID, transactionID, ReadMultiCoil(startAddr, num));
        }

        /// <summary>
        /// Ascii 读多个线圈值
        /// </summary>
        /// <param name="machineAddr">从站地址码</param>
        /// <param name="startAddr">起始位</param>
        /// <param name="num">数量</param>
        /// <returns></returns>
        public static byte[] ReadMultiCoilAscii(byte machineAddr, int startAddr, int num)
        {
            return FormAsciiCommand(machineAddr, ReadMultiCoil(startAddr, num));
        }

        /// <summary>
        /// 三种通用模式 读多个线圈值 核心
        /// </summary>
        /// <param name="startAddr">起始位</param>
        /// <param name="num">数量</param>
        /// <returns></returns>
        private static byte[] ReadMultiCoil(int startAddr, int num)
        {
            byte[] packet = new byte[5];
            packet[0] = 0x01; // 01功能码       1
            // 写入起始位                       2
            packet[1] = (byte)((startAddr >> 8) & 0xFF);
            packet[2] = (byte)(startAddr & 0xFF);
            // 写入数量                         2
            packet[3] = (byte)((num >> 8) & 0xFF);
            packet[4] = (byte)(num & 0xFF);
            return packet;
        }
        #endregion

        #region 02 读离散输入的值
        /// <summary>
        /// Rtu 读多个离散输入值
        /// </summary>
        /// <param name="machineAddr">从站地址码</param>
        /// <param name="startAddr">起始位</param>
        /// <param name="num">数量</param>
        /// <returns></returns>
        public static byte[] ReadMultiDiscreteRtu(byte machineAddr, int startAddr, int num)
        {
            return FormRtuCommand(machineAddr, ReadMultiDiscrete(startAddr, num));
        }

        /// <summary>
        /// Tcp 读多个离散输入值
        /// </summary>
        /// <param name="unitID">单元标识</param>
        /// <param name="startAddr">起始位</param>
        /// <param name="num">数量</param>
        /// <returns></returns>
        public static byte[] ReadMultiDiscreteTcp(byte unitID, int transactionID, int startAddr, int num)
        {
            return FormTcpCommand(unitID, transactionID, ReadMultiDiscrete(startAddr, num));
        }

        /// <summary>
        /// Ascii 读多个离散输入值
        /// </summary>
        /// <param name="machineAddr">从站地址码</param>
        /// <param name="startAddr">起始位</param>
        /// <param name="num">数量</param>
        /// <returns></returns>
        public static byte[] ReadMultiDiscreteAscii(byte machineAddr, int startAddr, int num)
        {
            return FormAsciiCommand(machineAddr, ReadMultiDiscrete(startAddr, num));
        }

        /// <summary>
        /// 三种通用模式 读多个离散输入值 核心
        /// </summary>
        /// <param name="startAddr">起始位</param>
        /// <param name="num">数量</param>
        /// <returns></returns>
        private static byte[] ReadMultiDiscrete(int startAddr, int num)
        {
            byte[] packet = new byte[5];
            packet[0] = 0x02; // 02功能码       1
            // 写入起始位                       2
            packet[1] = (byte)((startAddr >> 8) & 0xFF);
            packet[2] = (byte)(startAddr & 0xFF);
            // 写入数量                         2
            packet[3] = (byte)((num >> 8) & 0xFF);
            packet[4] = (byte)(num & 0xFF);
            return packet;
        }
        #endregion

        #region 05 写单个线圈值
        /// <summary>
        /// Rtu 写一个线圈值
        /// </summary>
        /// <param name="machineAddr">从站地址码</param>
        /// <param name="addr">地址</param>
        /// <param name="value">值 只能是 true 或 false</param>
        /// <returns></returns>
        public static byte[] WriteOneCoilRtu(byte machineAddr, int addr, bool value)
        {
            return FormRtuCommand(machineAddr, WriteOneCoil(addr, value));
        }

        /// <summary>
        /// Tcp 写一个线圈值
        /// </summary>
        /// <param name="unitID">单元标识</param>
        /// <param name="addr">地址</param>
        /// <param name="value">值 只能是 true 或 false</param>
        /// <returns></returns>
        public static byte[] WriteOneCoilTcp(byte unitID, int transactionID, int addr, bool value)
        {
            return FormTcpCommand(unitID, transactionID, WriteOneCoil(addr, value));
        }

        /// <summary>
        /// Ascii 写一个线圈
        /// </summary>
        /// <param name="machineAddr">从站地址码</param>
        /// <param name="addr">地址</param>
        /// <param name="value">值 只能是 true 或 false</param>
        /// <returns></returns>
        public static byte[] WriteOneCoilAscii(byte machineAddr, int addr, bool value)
        {
            return FormAsciiCommand(machineAddr, WriteOneCoil(addr, value));
        }

        /// <summary>
        /// 三种通用模式 写一个线圈 核心
        /// </summary>
        /// <param name="addr">地址</param>
        /// <param name="value">值 只能是 true 或 false</param>
        /// <returns></returns>
        private static byte[] WriteOneCoil(int addr, bool value)
        {
            byte[] packet = new byte[5];
            packet[0] = 0x05; // 05功能码           1
            // 写入地址                             2
            packet[1] = (byte)((addr >> 8) & 0xFF);
            packet[2] = (byte)(addr & 0xFF);
            // 0xFF 00 表示ON  0x00 00 表示OFF       2
            packet[3] = (byte)(value ? 0xFF : 0x00);
            packet[4] = 0x00;
            return packet;
        }
        #endregion

        #region 04 读输入寄存器的值
        /// <summary>
        /// Rtu 读输入寄存器的值
        /// </summary>
        /// <param name="machineAddr">从站地址码</param>
        /// <param name="startAddr">起始位</param>
        /// <param name="num">数量</param>
        /// <returns></returns>
        public static byte[] ReadInputRegisterRtu(byte machineAddr, int startAddr, int num)
        {
            return FormRtuCommand(machineAddr, ReadInputRegister(startAddr, num));
        }

        /// <summary>
        /// Tcp 读输入寄存器的值
        /// </summary>
        /// <param name="unitID">单元标识</param>
        /// <param name="startAddr">起始位</param>
        /// <param name="num">数量</param>
        /// <returns></returns>
        public static byte[] ReadInputRegisterTcp(byte unitID, int transactionID, int startAddr, int num)
        {
            return FormTcpCommand(unitID, transactionID, ReadInputRegister(startAddr, num));
        }

        /// <summary>
        /// Ascii 读输入寄存器的值
        /// </summary>
        /// <param name="machineAddr">从站地址码</param>
        /// <param name="startAddr">起始位</param>
        /// <param name="num">数量</param>
        /// <returns></returns>
        public static byte[] ReadInputRegisterAscii(byte machineAddr, int startAddr, int num)
        {
            return FormAsciiCommand(machineAddr, ReadInputRegister(startAddr, num));
        }

        /// <summary>
        /// 三种通用模式 读输入寄存器的值 核心
        /// </summary>
        /// <param name="startAddr">起始位</param>
        /// <param name="num">数量</param>
        /// <returns></returns>
        private static byte[] ReadInputRegister(int startAddr, int num)
        {
            byte[] packet = new byte[5];
            packet[0] = 0x04; // 04功能码       1
            // 写入起始位                       2
            packet[1] = (byte)((startAddr >> 8) & 0xFF);
            packet[2] = (byte)(startAddr & 0xFF);
            // 写入数量                         2
            packet[3] = (byte)((num >> 8) & 0xFF);
            packet[4] = (byte)(num & 0xFF);
            return packet;
        }
        #endregion

        /// <summary>
        /// 报文校验锁用于验证收到的报文是否有效 Rtu
        /// </summary>
        /// <param name="data">收到的报文数据</param>
        /// <returns></returns>
        public static bool CheckRecvValidRtu(byte[] data)
        {
            // Null or shorter input is rejected before any indexing.
            if (data == null)
            {
                return false;
            }

            // 5是最短的报文长度
            if (data.Length < 5)
            {
                return false;
            }

            // **验证从机功能码** 判断功能码最高位是否为1（最高位为1代表异常报文）
            if ((data[1] & 0x80) != 0x00)
            {
                // 异常报文
                return false;
            }

            /* 
             * 根据报文的不同类型，计算出报文的总长度
             * 最后不要忘记 加2字节的crc16校验
             */
            try
            {
                int len = 0;
                // 根据功能码判断
                if (data[1] == 0x01 ||
                    data[1] == 0x02 ||
                    data[1] == 0x03 ||
                    data[1] == 0x04)
                {
                    // 这四个功能码判断第三个字节
                    len = data[2] + 5;
                }
                else if (data[1] == 0x05 ||
                         data[1] == 0x06 ||
                         data[1] == 0x0F ||
                         data[1] == 0x10)
                {
                    // 这四个功能码回复客户端都是8位
                    len = 8;
                }

                // Any other function code leaves len at 0. That can never equal a length of 5 or
                // more, so such replies are rejected here.
                if (len != data.Length)
                {
                    return false;
                }

                // 拿出原来的 CRC 2字节 验证
                byte[] crc = CRC16(data, len - 2);

                // 对比
                if (data[len - 2] == crc[0] && data[len - 1] == crc[1])
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }


            return false;
        }

        /// <summary>
        /// 校验是否收到有效报文 TCP
        /// </summary>
        /// <param name="data">收到的报文数据</param>
        /// <returns></returns>
        public static bool CheckRecvValidTcp(byte[] data)
        {
            if (data == null)
            {
                return false;
            }
            //9是最短的报文长度（7字节MBAP头部+1字节功能码+1字节数据）
            if (data.Length < 9)
            {
                return false;
            }
            // 功能码
            if ((data[7] & 0x80) != 0x00)
            {
                // 异常报文
                return false;
            }

            // 接受报文实际长度
            int len = (data[4] << 8) + data[5];

            if (data.Length != len + 6)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 校验是否收到有效报文 Ascii
        /// </summary>
        /// <param name="data">收到的报文数据</param>
        /// <returns></returns>
        public static bool CheckRecvValidAscii(byte[] data,out byte[] bytesData)
        {
            bytesData = null;
            if (data == null)
            {
                return false;
            }
            // 1开始符号 1起始地址 1功能码 1高位寄存器 2个地址 1校验和  2个结尾符号
            if (data.Length < 11)
            {
                return false;
            }
            // 以 `:` 符号开始 以 `\r \n` 结尾
            if (data[0] != 0x3a || data[data.Length - 2] != 0x0d || data[data.Length - 1] != 0x0a)
            {
                return false;
            }
            // 总长度应该是奇数  因为有一个开始符 和两个 结尾符（13 10）
            if (data.Length % 2 == 0)
            {
                return false;
            }

            try
            {
                // 先转换成 二进制 里面的元素全部都是介于 0-9 A-F 的 ascii 码     
                bytesData = new byte[(data.Length - 3) / 2];
                for (int i = 1; i < data.Length - 2; i += 2)
                {
                    //按照Ascii编码查表对应出来的值填充进尾数
                    byte h = AsciiDict[data[i]];
                    byte l = AsciiDict[data[i + 1]];
                    byte t = (byte)((h << 4) | l);
                    bytesData[(i - 1) / 2] = t;
                }

                // 验证和校验LRC
                byte lrc = LRC(bytesData, bytesData.Length - 1);
                if (lrc != bytesData[bytesData.Length - 1])
                {
                    return false;
                }

                // 功能码
                if ((bytesData[1] & 0x80) != 0x00)
                {
                    // 异常报文
                    return false;
                }

                int len = 0;
                // 根据功能码判断
                if (bytesData[1] == 0x01 ||
                    bytesData[1] == 0x02 ||
                    bytesData[1] == 0x03 ||
                    bytesData[1] == 0x04)
                {
                    // 这四个功能码判断第三个字节
                    len = bytesData[2] + 5;
                }
                else if (bytesData[1] == 0x05 ||
                         bytesData[1] == 0x06 ||
                         bytesData[1] == 0x0F ||
                         bytesData[1] == 0x10)
                {
                    // 这四个功能码回复客户端都是8位
                    len = 8;
                }
                // A decoded ASCII frame carries one LRC byte instead of two CRC bytes, so it is
                // one byte shorter than the RTU length. For example, a read reply with byte count
                // 4 decodes to 8 bytes.
                if (bytesData.Length != len - 1)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 为核心部分组装 Rtu报文
        /// </summary>
        /// <param name="machineAddr">从机地址码</param>
        /// <param name="core">核心部分</param>
        /// <returns></returns>
        private static byte[] FormRtuCommand(byte machineAddr, byte[] core)
        {
            // The frame is the address, the core and 2 CRC bytes.
            byte[] packet = new byte[core.Length + 3];
            // 写入从机地址码
            packet[0] = machineAddr;
            // 把核心部分复制到从第1位开始
            Array.Copy(core, 0, packet, 1, core.Length);
            // 最后2位是CRC 效验码 两个字节
            byte[] crc = CRC16(packet, core.Length + 1);
            // 写入 CRC
            packet[packet.Length - 2] = crc[0];
            packet[packet.Length - 1] = crc[1];
            return packet;
        }

        /// <summary>
        /// 为核心组装 tcp 报文
        /// </summary>
        /// <param name="unitID">单元标识符 1字节</param>
        /// <param name="transactionID">事务处理标识 2字节</param>
        /// <param name="core">核心</param>
        /// <returns></returns>
        private static byte[] FormTcpCommand(byte unitID, int transactionID, byte[] core)
        {
            // 计算报文长度
            int msgLen = core.Length + 1;
            // 整个报文的长度
            byte[] packet = new byte[core.Length + 7];
            // 先写MBAP 共7字节
            { 
            // 先写入事务处理标识 2字节
            packet[0] = (byte)((transactionID >> 8) & 0xFF);
            packet[1] = (byte)(transactionID & 0xFF);
            // 协议标识  ={0,0}
            packet[2] = 0x00;
            packet[3] = 0x00;
            // 长度标识  2字节
            packet[4] = (byte)(msgLen >> 8 & 0xFF);
            packet[5] = (byte)(msgLen & 0xFF);
            // 单元标识  1字节
            packet[6] = unitID;
            }
            // 再写入数据帧 core.Length
            Array.Copy(core, 0, packet, 7, core.Length);

            return packet;
        }

        /// <summary>
        /// 为核心组装 ascii报文
        /// </summary>
        /// <param name="machineAddr">从机地址码</param>
        /// <param name="core">核心</param>
        /// <returns></returns>
        private static byte[] FormAsciiCommand(byte machineAddr, byte[] core)
        {
            // 组装modbus报文
            byte[] packet = new byte[core.Length + 2];
            // 从机地址码
            packet[0] = machineAddr;
            // 核心
            Array.Copy(core, 0, packet, 1, core.Length);
            // lrc 验证和校验
            byte lrc = LRC(packet, packet.Length - 1);
            packet[packet.Length - 1] = lrc;

            // 转ascii 报文
            byte[] asciiPacket = new byte[packet.Length * 2 + 3];
            // 开始位 ：
            asciiPacket[0] = 0x3A;
            for (int i = 0; i < packet.Length; i++)
            {
                asciiPacket[1 + i * 2] = AsciiCodes[packet[i] >> 4];
                asciiPacket[2 + i * 2] = AsciiCodes[packet[i] & 0x0F];
            }
            // 最后两位结尾位 \r \n
            asciiPacket[asciiPacket.Length - 2] = 0x0D;
            asciiPacket[asciiPacket.Length - 1] = 0x0A;

            return asciiPacket;
        }

        /// <summary>
        /// CRC16 循环冗余校验 Rtu模式用
        /// </summary>
        /// <param name="data">整个应答帧</param>
        /// <param name="len">要参与检验字节的长度</param>
        /// <returns></returns>
        private static byte[] CRC16(byte[] data, int len)
        {
            // 预设为65535 （十六进制 FFFF） 所有位都是1
            int crc = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                crc = crc ^ data[i];
                for (int j = 0; j < 8; j++)
                {
                    int flag = crc & 0x0001;
                    crc = crc >> 1;
                    if (flag > 0)
                    {
                        crc = crc ^ 0xA001;
                    }
                }
            }
            // 首先低前高后  所以拆分两个字节
            return new byte[] { (byte)(crc & 0xFF), (byte)(crc >> 8) };
        }

        /// <summary>
        /// 使用LRC 纵向冗余检验 Ascii模式用
        /// </summary>
        /// <param name="data">需要计算的数据</param>
        private static byte LRC(byte[] data, int len)
        {
            int lrc = 0;
            for (int i = 0; i < len; i++)
            {
                lrc += data[i];
            }
            // The result is the two's complement of the sum's low byte, so the data plus the LRC
            // sums to 0 mod 256. For example, a sum of 0x1F5 gives 0x0B.
            return (byte)(~lrc + 1);
        }



        // 按照Ascii编码查表
        private static byte[] AsciiCodes = new byte[] { (byte)'0', (byte)'1', (byte)'2', (byte)'3', (byte)'4', (byte)'5', (byte)'6', (byte)'7', (byte)'8', (byte)'9', (byte)'A', (byte)'B', (byte)'C', (byte)'D', (byte)'E', (byte)'F' };

        /// <summary>
        /// Decoding accepts uppercase hex only, matching what AsciiCodes produces.
        /// </summary>
        private static Dictionary<byte, byte> AsciiDict = new Dictionary<byte, byte>()
        { { (byte)'0' ,0x00}, { (byte)'1', 0x01}, { (byte)'2', 0x02}, { (byte)'3', 0x03}, { (byte)'4', 0x04}, { (byte)'5', 0x05},
          { (byte)'6' , 0x06}, {(byte)'7' , 0x07}, { (byte)'8' , 0x08}, { (byte)'9' , 0x09}, { (byte)'A' , 0x0A}, { (byte)'B' , 0x0B}, { (byte)'C' , 0x0C}, {(byte)'D' , 0x0D}, { (byte)'E' , 0x0E}, { (byte)'F' , 0x0F},
        };
    }
}
