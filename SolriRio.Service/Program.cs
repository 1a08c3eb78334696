/*
 * Sets up log4net from a config file in the base directory, then uses Topshelf to run
 * FingerprintsApp as a Windows service under LocalSystem. The service's Start and Stop methods are
 * tied to the service start and stop events.
 */
using System;
using log4net;
using System.IO;
using Topshelf;
using Topshelf.Log4Net;
using log4net.Config; 
using SolriRio.Common;
using SolriRio.Update;

namespace SolriRio.Service
{
    class Program
    {
        static void Main(string[] args)
        {
            // The file is watched, so changes to the logging settings apply without a restart.
            XmlConfigurator.ConfigureAndWatch(new FileInfo(AppDomain.CurrentDomain.BaseDirectory + "log4net.config"));
            HostFactory.Run(host =>
            {
                host.UseLog4Net();
                host.Service<FingerprintsApp>(service =>
                {
                    service.ConstructUsing(() => new FingerprintsApp());//实例化服务
                    service.WhenStarted(c => c.Start());  //开始服务
                    service.WhenStopped(c => c.Stop()); //停止服务
                });
                host.SetDescription("Contoso指纹服务系统");
                host.SetDisplayName("SolriRioService");
                host.SetServiceName("SolriRioService");
                host.RunAsLocalSystem();//本地系统启动
                host.EnablePauseAndContinue();
                // This runs while the host is being configured, before Start is called, so it is
                // logged even if Start later fails.
                CommonHelper.AppLogger.InfoFormat("服务启动成功："+DateTime.Now);
            });
        }
    }
}
