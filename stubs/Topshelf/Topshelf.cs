// Stand-in for Topshelf and Topshelf.Log4Net (not served): only what the two Program.cs files call.
// Run does a console run of the service: construct it, start it, wait for Ctrl+C, stop it.
using System;
using System.Threading;
using log4net;

namespace Topshelf
{
    public static class HostFactory
    {
        public static void Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            host.Run();
        }
    }

    public class HostConfigurator
    {
        internal Action<string> Log = Console.WriteLine;
        private Action start = () => { };
        private Action stop = () => { };
        private string serviceName;

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            T instance = null;
            start = () =>
            {
                instance = service.Factory(serviceName);
                service.Started(instance);
            };
            stop = () => service.Stopped(instance);
        }

        /// <summary>
        /// SetDescription, SetDisplayName, RunAsLocalSystem and EnablePauseAndContinue do nothing
        /// in this stub; Topshelf uses them when installing and controlling the Windows service.
        /// </summary>
        public void SetDescription(string description) { }

        public void SetDisplayName(string displayName) { }

        public void SetServiceName(string name)
        {
            serviceName = name;
        }

        public void RunAsLocalSystem() { }

        public void EnablePauseAndContinue() { }

        internal void Run()
        {
            var cancelled = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                cancelled.Set();
            };
            Log("Starting " + serviceName);
            start();
            Log("Started " + serviceName + ", press Ctrl+C to stop");
            cancelled.WaitOne();
            Log("Stopping " + serviceName);
            stop();
        }
    }

    public class ServiceConfigurator<T> where T : class
    {
        internal Func<string, T> Factory;
        internal Action<T> Started = s => { };
        internal Action<T> Stopped = s => { };

        public void ConstructUsing(Func<string, T> factory)
        {
            Factory = factory;
        }

        public void ConstructUsing(Func<T> factory)
        {
            Factory = name => factory();
        }

        public void WhenStarted(Action<T> started)
        {
            Started = started;
        }

        public void WhenStopped(Action<T> stopped)
        {
            Stopped = stopped;
        }
    }
}

namespace Topshelf.Log4Net
{
    public static class Log4NetConfiguratorExtensions
    {
        public static void UseLog4Net(this HostConfigurator host)
        {
            host.Log = LogManager.GetLogger("Topshelf").Info;
        }
    }
}
