/*
 * Manages the Windows services named in the install script. Lookups list all services and match
 * the exact service name. Creating and deleting a service runs sc.exe, while stopping and starting
 * go through ServiceController. InstallService expects the executable at bin\name\name.exe under
 * the install directory and registers it to start automatically.
 */
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace ScadaInstallerHelper
{
    /// <summary>
    /// 服务辅助类
    /// </summary>
    public static class ServiceHelper
    {
        /// <summary>
        /// 停止服务
        /// </summary>
        /// <param name="name"></param>
        public static bool StopService(string name)
        {
            // Returns true only if the service exists and was running; Stop sends the request and
            // returns without waiting for the Stopped state.
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController service in services)
            {
                if (service.ServiceName == name)
                {
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        service.Stop();
                        return true;
                    }
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// 安装服务
        /// </summary>
        /// <param name="name"></param>
        /// <param name="installDir"></param>
        public static bool InstallService(string name, string installDir)
        {
            // If a service with this name already exists, it is left as it is and false is
            // returned.
            bool install = false;
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController service in services)
            {
                if (service.ServiceName == name)
                {
                    install = true;
                    break;
                }
            }
            if (install)
                return false;

            string binPath = Path.Combine(installDir, "bin", name, name + ".exe");

            Process p = new Process();
            p.StartInfo.FileName = "sc.exe";
            // sc.exe needs a space after each "option=" token, hence "binPath= " and "start=
            // auto".
            p.StartInfo.Arguments = "create \"" + name + "\" binPath= \"" + binPath + "\" DisplayName= \"" + name + "\" start= auto";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();

            // ReadToEnd blocks until sc.exe closes its output, which is how this waits for the
            // command to finish.
            string result = p.StandardOutput.ReadToEnd();
            string error = p.StandardError.ReadToEnd();
            p.Close();

            // The output is appended to service_log.txt, a relative path that resolves against the
            // current working directory rather than the install directory.
            StreamWriter sw = new StreamWriter("service_log.txt", true);
            sw.WriteLine(result);
            sw.WriteLine(error);
            sw.Close();
            return true;
        }

        /// <summary>
        /// 启动服务
        /// </summary>
        /// <param name="name"></param>
        public static void StartService(string name)
        {
            bool exist = false;
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController service in services)
            {
                if (service.ServiceName == name)
                {
                    exist = true;
                    // A service that is already running is left alone.
                    if (service.Status != ServiceControllerStatus.Running)
                    {
                        service.Start();
                    }
                    break;
                }
            }
            if (!exist)
            {
                // A service that does not exist throws, which stops the rest of the HandleLines
                // script.
                throw new System.Exception("未发现服务 " + name);
            }
        }

        /// <summary>
        /// 删除多个服务
        /// </summary>
        /// <param name="services"></param>
        public static void DeleteServices(string[] services)
        {
            // Each deletion waits for sc.exe to exit before the next; sc.exe output and exit codes
            // are not read, so an unregistered name does not stop the loop.
            foreach (string s in services)
            {
                Process p = new Process();
                p.StartInfo.FileName = "sc.exe";
                p.StartInfo.Arguments = "delete \"" + s + "\"";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
                p.WaitForExit();
                p.Close();
            }
        }
    }
}
