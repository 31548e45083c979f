/*
 * Base for communication links that queues outgoing packets and sends them one at a time when
 * polled. AddPacket keeps SendList sorted under a lock. TriggerSend takes the head packet once the
 * link is idle and its timing allows, passes its data through Send to the subclass's InnerSend,
 * notifies the sent handlers and drops the packet. UseTempConfig and RecoverConfig swap the
 * configuration by closing, replacing Config and reopening through the subclass.
 */
using ScadaBase.Common;
using ScadaBase.Log;
using System;
using System.Collections.Generic;

namespace ScadaBase.Link
{
    /// <summary>
    /// 链路基类
    /// </summary>
    public abstract class LinkBase
    {
        /// <summary>
        /// 当前链路日志
        /// </summary>
        public ILogger? Logger { get; private set; }

        /// <summary>
        /// 添加日志
        /// </summary>
        /// <param name="logger">日志实例</param>
        public void SetLogger(ILogger logger)
        {
            Logger = logger;
        }

        /// <summary>
        /// 当前链路配置
        /// </summary>
        public LinkConfig? Config { get; private set; }

        /// <summary>
        /// 添加配置
        /// </summary>
        /// <param name="config">配置实例</param>
        public void SetConfig(LinkConfig config)
        {
            Config = config;
        }

        /// <summary>
        /// 是否空闲
        /// </summary>
        public bool IsIdle { get; set; } = true;

        /// <summary>
        /// 最后一次发送时间
        /// </summary>
        public long LastSendTime { get; private set; } = -1;

        /// <summary>
        /// 最后一次接收时间
        /// </summary>
        public long LastRecvTime { get; set; } = -1;

        /// <summary>
        /// 打开链路
        /// </summary>
        public abstract void Open();

        /// <summary>
        /// 关闭链路
        /// </summary>
        public abstract void Close();

        /// <summary>
        /// 是否就绪
        /// </summary>
        public bool IsReady { get; protected set; }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="data">链路数据</param>
        public bool Send(LinkData data)
        {
            // Stamped before InnerSend runs, so the time is recorded even if the send fails or
            // throws.
            LastSendTime = DateTime.Now.Ticks;
            return InnerSend(data);
        }

        /// <summary>
        /// 内部方法发送数据
        /// </summary>
        /// <param name="data">链路数据</param>
        public abstract bool InnerSend(LinkData data);

        /// <summary>
        /// 添加数据发送后的回调函数
        /// </summary>
        /// <param name="handler">回调方法</param>
        public void AddDataSentHandler(Action<SendPacket> handler)
        {
            // Duplicates are found by delegate equality, so the same method on the same target is
            // registered once.
            bool exist = false;
            foreach (var item in DataSentHandlers)
            {
                if (item == handler)
                {
                    exist = true;
                    break;
                }
            }

            if (!exist)
                DataSentHandlers.Add(handler);
        }

        /// <summary>
        /// 添加数据接收后的回调函数
        /// </summary>
        /// <param name="handler">回调方法</param>
        public void AddDataReceivedHandler(Action<LinkData> handler)
        {
            bool exist = false;
            foreach (var item in DataReceivedHandlers)
            {
                if (item == handler)
                {
                    exist = true;
                    break;
                }
            }

            if (!exist)
                DataReceivedHandlers.Add(handler);
        }

        /// <summary>
        /// 数据发送后的回调函数集合
        /// </summary>
        protected List<Action<SendPacket>> DataSentHandlers { get; private set; } = new List<Action<SendPacket>>();

        /// <summary>
        /// 数据接收后的回调函数集合
        /// </summary>
        protected List<Action<LinkData>> DataReceivedHandlers { get; private set; } = new List<Action<LinkData>>();

        /// <summary>
        /// 待发送包集合
        /// </summary>
        private List<SendPacket> SendList = new List<SendPacket>();

        /// <summary>
        /// 添加待发送包
        /// </summary>
        /// <param name="packet">待发送包</param>
        public void AddPacket(SendPacket packet)
        {
            // Locked because TriggerSend reads and removes from the same list. Sorting on every
            // add relies on SendPacket's own ordering to decide which packet sits at index 0 and
            // goes out next.
            lock (SendList)
            {
                SendList.Add(packet);
                SendList.Sort();
            }
        }

        /// <summary>
        /// 轮询发送数据
        /// </summary>
        public void TriggerSend()
        {
            // Checked before taking the lock. A send sets IsIdle to false and nothing here sets it
            // back, so later calls return without sending until other code marks the link idle.
            if (!IsIdle)
                return;

            lock (SendList)
            {
                if (SendList.Count == 0)
                    return;
                long ticksNow = DateTime.Now.Ticks;
                // Both checks compare raw tick values: the head packet waits until WaitTime has
                // passed since the last receive and until its own SendTime. Example: with
                // LastRecvTime 1,000,000 and WaitTime 500,000, the packet is held until Now.Ticks
                // exceeds 1,500,000. While LastRecvTime is still -1, only WaitTime and SendTime
                // matter.
                if (ticksNow <= LastRecvTime + SendList[0].WaitTime || ticksNow <= SendList[0].SendTime)
                    return;

                IsIdle = false;
                try
                {
                    // Failures from Send are swallowed so the handlers still run and the packet is
                    // still removed; each packet gets one attempt.
                    Send(SendList[0].Data);
                }
                catch
                {
                }
                // A throwing handler is ignored so the remaining handlers still run.
                foreach (var handler in DataSentHandlers)
                {
                    try
                    {
                        handler(SendList[0]);
                    }
                    catch
                    {
                    }
                }
                SendList.RemoveAt(0);
            }
        }

        /// <summary>
        /// 使用临时配置
        /// </summary>
        /// <param name="config"></param>
        public void UseTempConfig(LinkConfig config)
        {
            // The previous Config is kept for RecoverConfig; a second call before recovering
            // overwrites the backup with the first temporary config.
            BackupConfig = Config;
            Close();
            Config = config;
            Open();
        }

        /// <summary>
        /// 恢复配置
        /// </summary>
        public void RecoverConfig()
        {
            // Before any UseTempConfig, BackupConfig is null, so recovering then leaves Config
            // null.
            Close();
            Config = BackupConfig;
            Open();
        }

        /// <summary>
        /// 添加重连回调
        /// </summary>
        public void AddReconnectCallback(Action reconnectCallback)
        {
            ReconnectCallbacks.Add(reconnectCallback);
        }

        /// <summary>
        /// 重连回调
        /// </summary>
        protected List<Action> ReconnectCallbacks = new List<Action>();

        /// <summary>
        /// 备份配置
        /// </summary>
        private LinkConfig? BackupConfig;
    }
}
