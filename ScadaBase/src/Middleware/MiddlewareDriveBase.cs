/*
 * Base for middleware drivers that receive the software's devices, upload services, logger and two
 * control delegates once, then process on demand. Initialize stores these shared references and
 * calls the subclass's own Initialize a single time. Handle calls HandleData only after that has
 * happened. Until then the fields hold an empty middleware, empty lists and delegates that do
 * nothing, and Logger is unset.
 */
using ScadaBase.AcquireDev;
using ScadaBase.Interact;
using ScadaBase.Log;
using ScadaBase.UploadDev;
using System;
using System.Collections.Generic;

namespace ScadaBase.Middleware
{
    /// <summary>
    /// 中间件驱动基类
    /// </summary>
    public abstract class MiddlewareDriveBase
    {
        /// <summary>
        /// 中间件
        /// </summary>
        protected Middleware CurrentMiddleware = new Middleware(new MiddlewareConfig());

        /// <summary>
        /// 总的采集设备
        /// </summary>
        protected List<Device> AllDevices = new List<Device>();

        /// <summary>
        /// 总的上传服务
        /// </summary>
        protected List<UploadService> AllUploadServices = new List<UploadService>();

        /// <summary>
        /// 控制设备
        /// </summary>
        protected Action<string, string, Action<ControlResult>> ControlDevice = (device, command, reply) => { };

        /// <summary>
        /// 手动上传
        /// </summary>
        protected Action<string, string, Action<ControlResult>> ManualUpload = (service, data, reply) => { };

        /// <summary>
        /// 当前日志
        /// </summary>
        protected ILogger Logger;

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="middleware">中间件</param>
        /// <param name="devices">设备列表</param>
        /// <param name="uploadServices">上传服务列表</param>
        /// <param name="logger">软件日志</param>
        /// <param name="control">算法控制设备</param>
        /// <param name="manualUpload">人工手动上传</param>
        public void Initialize(ILogger logger, Middleware middleware, List<Device> devices, List<UploadService> uploadServices, Action<string, string, Action<ControlResult>> control, Action<string, string, Action<ControlResult>> manualUpload)
        {
            // A repeated call is ignored, so the first set of references stays in place and the
            // subclass Initialize runs once.
            if (!IsInitialized)
            {
                // Set before the subclass Initialize runs, so a Handle call made from inside it
                // already reaches HandleData.
                IsInitialized = true;
                Logger = logger;
                CurrentMiddleware = middleware;
                AllDevices = devices;
                AllUploadServices = uploadServices;
                ControlDevice = control;
                ManualUpload = manualUpload;
                Initialize();
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        protected abstract void Initialize();

        /// <summary>
        /// 执行处理
        /// </summary>
        public void Handle()
        {
            // Calls made before Initialize do nothing, instead of reaching HandleData with the
            // default fields.
            if (!IsInitialized)
                return;

            HandleData();
        }

        /// <summary>
        /// 执行处理
        /// </summary>
        protected abstract void HandleData();

        /// <summary>
        /// 是否已初始化
        /// </summary>
        private bool IsInitialized;
    }
}
