// 示例：代替 SCADA 宿主程序（不在本仓库中）装载采集驱动的部分：
// 用 IoC 从驱动程序集文件装载驱动，建立设备和因子，交给驱动日志器和链路，初始化后定时采集。
using DeviceStubs;
using QuickModbusRtuDrive.Tools;
using ScadaBase.AcquireDev;
using ScadaBase.AcquireDrive;
using ScadaBase.Common;
using ScadaBase.Link;
using ScadaBase.Tools.Code;
using ScadaBase.Tools.PLC;

namespace ScadaDriveHost
{
    /// <summary>
    /// 驱动宿主示例
    /// </summary>
    class Program
    {
        /// <summary>
        /// 日志器
        /// </summary>
        static readonly ConsoleLogger Logger = new ConsoleLogger();

        /// <summary>
        /// args[0] picks the scenario, and the remaining arguments become items, apart from the two
        /// options handled below.
        /// </summary>
        static void Main(string[] args)
        {
            List<string> items = new List<string>();
            string? control = null;
            bool iec1107 = false;
            // The loop starts at 1 to skip the scenario name; for "iec104 100=1.5 --control 100=2"
            // it yields items ["100=1.5"] and control "100=2".
            for (int i = 1; i < args.Length; i++)
            {
                // --control consumes the next argument, so when it comes last, args[++i] throws
                // IndexOutOfRangeException.
                if (args[i] == "--control")
                    control = args[++i];
                else if (args[i] == "--iec1107")
                    iec1107 = true;
                else
                    items.Add(args[i]);
            }

            // With no arguments, the empty string falls through to the usage line.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "memory":
                    RunMemory(items);
                    break;
                case "dlms":
                    RunDlms(items, iec1107);
                    break;
                case "iec104":
                    RunIec104(items, control);
                    break;
                case "modbus":
                    RunModbus(items);
                    break;
                default:
                    Console.WriteLine("用法：memory <名称>=<值> … | dlms <短名地址或OBIS>=<值> … [--iec1107] | iec104 <地址>=<值> … [--control <地址>=<值>] | modbus <存储格式>:<起始地址>:<通道类型> …");
                    break;
            }
        }

        /// <summary>
        /// 记忆采集：控制写入的值在新驱动初始化时恢复
        /// </summary>
        static void RunMemory(List<string> items)
        {
            // The control loop below uses each item's position as its factor index, which matches
            // because NewDevice adds one factor per item in the same order.
            AcquireDriveBase drive = LoadDrive("MemoryAcquireDrive.dll");
            // Memory factors need no extra settings, so the configure callback is empty.
            Device device = NewDevice("memory", items, (config, key) => { });
            drive.Initialize(Logger, new DefaultLink(), device);
            for (int i = 0; i < items.Count; i++)
            {
                string key = items[i].Split('=')[0];
                // Split('=')[1] throws IndexOutOfRangeException for an item without '='.
                drive.Control(i, items[i].Split('=')[1], result => Console.WriteLine($"控制 {key}：{result}"));
            }
            Acquire(drive, device, 100);

            // A second instance of the same loaded type gets freshly built factors with empty
            // values, so any value printed after this point was not set by this method.
            AcquireDriveBase second = (AcquireDriveBase)Activator.CreateInstance(drive.GetType())!;
            Device restored = NewDevice("memory", items, (config, key) => { });
            second.Initialize(Logger, new DefaultLink(), restored);
            Console.WriteLine("新驱动恢复的值：");
            Acquire(second, restored, 100);
        }

        /// <summary>
        /// DLMS电表抄读
        /// </summary>
        static void RunDlms(List<string> items, bool iec1107)
        {
            AcquireDriveBase drive = LoadDrive("DlmsDrive.dll");
            DlmsMeterLink meter = new DlmsMeterLink();
            meter.SetConfig(new LinkConfig { Name = "meter", LinkDrive = "SerialPort" });
            // The mode is chosen from the first item only: a dot in its name (an OBIS such as
            // 1.0.1.8.0.255) makes every factor use class 3 with obis; otherwise every name is
            // used as a short-name address.
            bool useLn = items.Count > 0 && items[0].Contains('.');
            Device device = NewDevice("dlms", items, (config, key) =>
            {
                // The meter stub stores the value under the same name the factor is addressed by,
                // so a read of that address returns it; an item without '=' throws here.
                meter.Registers[key] = items.First(p => p.Split('=')[0] == key).Split('=')[1];
                if (useLn)
                {
                    config.SetMore("classId", "3");
                    config.SetMore("obis", key);
                }
                else
                {
                    config.SetMore("snAddr", key);
                }
            });
            // Both settings are stored as the strings "True" or "False" through bool.ToString.
            device.Config.SetMore("transferProtocol", iec1107.ToString());
            device.Config.SetMore("useLn", useLn.ToString());
            drive.Initialize(Logger, meter, device);
            Acquire(drive, device, 2000);
        }

        /// <summary>
        /// IEC 104子站总召唤及控制
        /// </summary>
        static void RunIec104(List<string> items, string? control)
        {
            AcquireDriveBase drive = LoadDrive("Iec104Drive.dll");
            Iec104StationLink station = new Iec104StationLink();
            Device device = NewDevice("iec104", items, (config, key) =>
            {
                // Each name must parse as an int address and each value as a float; float.Parse
                // follows the current culture's decimal separator, and text that does not parse
                // throws FormatException.
                station.Values[int.Parse(key)] = float.Parse(items.First(p => p.Split('=')[0] == key).Split('=')[1]);
                config.SetMore("addr", key);
            });
            drive.Initialize(Logger, station, device);
            Acquire(drive, device, 500);
            if (control != null)
            {
                string key = control.Split('=')[0];
                // FindIndex gives -1 when the control names no factor, and that -1 is passed on to
                // Control unchanged.
                int index = device.Factors.FindIndex(p => p.Config.Name == key);
                drive.Control(index, control.Split('=')[1], result => Console.WriteLine($"控制 {key}：{result}"));
                Console.WriteLine("下一次总召唤读回：");
                // The stub station keeps a float set by control, so this next acquisition shows
                // whether the write arrived.
                Acquire(drive, device, 500);
            }
        }

        /// <summary>
        /// Modbus分段读取命令
        /// </summary>
        static void RunModbus(List<string> items)
        {
            // This scenario loads no drive; it only prints the segment commands built from the
            // factor settings.
            Device device = new Device(new DeviceConfig { Id = "modbus", Name = "modbus" });
            List<PlcFactorConfig> configs = new List<PlcFactorConfig>();
            foreach (string item in items)
            {
                // Each item must have the form format:start:type; fewer than three parts throws
                // IndexOutOfRangeException.
                string[] parts = item.Split(':');
                // The whole item serves as the factor name, so duplicate items produce factors
                // with the same Key.
                FactorConfig config = new FactorConfig { Name = item };
                config.SetMore("storageFormat", parts[0]);
                config.SetMore("startAddr", parts[1]);
                config.SetMore("channelType", parts[2]);
                device.Factors.Add(new Factor(config, device));
                configs.Add(new PlcFactorConfig(config));
            }
            foreach (SegmentCommand cmd in SegmentHelper.GetSegmentCommandList(device, 1, configs, false))
            {
                Console.WriteLine($"{cmd.Id} [{string.Join(",", cmd.Indexes)}]：{cmd.Command.ByteArrayToString()}");
            }
        }

        /// <summary>
        /// 从驱动程序集文件装载驱动
        /// </summary>
        static AcquireDriveBase LoadDrive(string file)
        {
            // The drive file is resolved against the application's base directory, so the dll has
            // to sit beside the host; the ! only suppresses the nullable warning on Get's result.
            IoC.Register<AcquireDriveBase>(Path.Combine(AppContext.BaseDirectory, file));
            return IoC.Get<AcquireDriveBase>()!;
        }

        /// <summary>
        /// 建立设备，每项“名称=值”或“名称”为一个因子
        /// </summary>
        static Device NewDevice(string name, List<string> items, Action<FactorConfig, string> configure)
        {
            // memory, dlms and iec104 share these settings: 10 ms acquire interval, 50 ms receive
            // wait and 100 ms cycle wait.
            Device device = new Device(new DeviceConfig { Id = name, Name = name, AcquireInterval = 10, RecvWaitTime = 50, CycleWaitTime = 100 });
            foreach (string item in items)
            {
                // Both "name=value" and "name" give the factor name "name".
                FactorConfig config = new FactorConfig { Name = item.Split('=')[0] };
                // The callback runs before the Factor is created, so the protocol settings and the
                // stub's stored values are already in place when the factor is added.
                configure(config, config.Name);
                device.Factors.Add(new Factor(config, device));
            }
            return device;
        }

        /// <summary>
        /// 定时采集一段时间，然后打印因子值和设备状态
        /// </summary>
        static void Acquire(AcquireDriveBase drive, Device device, int milliseconds)
        {
            // Acquire is called about every 20 ms until the time runs out, so 500 ms gives at most
            // about 25 calls, fewer when Acquire itself takes time.
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                drive.Acquire();
                Thread.Sleep(20);
            }
            foreach (Factor factor in device.Factors)
            {
                // Each line shows the device.factor key; a factor never set prints an empty value.
                Console.WriteLine($"{factor.Key} = {factor.OriginValue}");
            }
            Console.WriteLine($"设备状态：{device.State}");
        }
    }
}
