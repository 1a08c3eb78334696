/*
 * Configures log4net from log4net.config in the application base directory, then hosts
 * AutoupgradeApp as a Topshelf service whose start runs the update.
 */
using System;
using System.IO;
using Topshelf;
using Topshelf.Log4Net;
using SolriRio.Update;

namespace SolriRio.Autoupgrade
{
    class Program
    {
        static void Main()
        {
            // Runs before HostFactory.Run so that Topshelf's log4net integration finds logging
            // configured, and picks up later edits to the file.
            log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(AppDomain.CurrentDomain.BaseDirectory + "log4net.config"));
            HostFactory.Run(x =>
            {
                x.UseLog4Net();                

                x.Service<AutoupgradeApp>(s =>
                {
                    s.ConstructUsing(name => new AutoupgradeApp());
                    s.WhenStarted(c => c.Start());
                    s.WhenStopped(c => c.Stop());
                });                
                x.SetDescription("示例软件指纹自动升级");
                x.SetDisplayName("SolriRio.Autoupgrade");
                x.SetServiceName("SolriRio.Autoupgrade");
                x.RunAsLocalSystem();
                x.EnablePauseAndContinue();
            });
        }
    }
}
