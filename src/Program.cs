/*
 * Starts the OWIN app built by OwinStartup at the configured url and blocks until Ctrl+C or
 * process exit sets the event, after which disposing the host stops listening.
 */
using System;
using System.Threading;
using Microsoft.Owin.Hosting;
using Software;

namespace Evtaren.Api
{
    /// <summary>
    /// 程序入口：在配置的地址上启动服务，直到被停止
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            log4net.Config.XmlConfigurator.Configure();
            string url = ConfigExtend.AppSetting("url");
            using (WebApp.Start<OwinStartup>(url))
            {
                Console.WriteLine("Evtaren.Api listening on " + url);
                var stop = new ManualResetEvent(false);
                // Cancelling stops Ctrl+C from ending the process at once, so the host still gets
                // disposed.
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => stop.Set();
                stop.WaitOne();
            }
        }
    }
}
