/*
 * Replaces update files and then starts the local services. Start ends any running upgrader
 * processes and waits briefly. It then moves non-empty copies of two named files from a temp
 * subfolder into the base directory, keeping each previous copy with an ".old" suffix. Next it
 * starts an OWIN web host on the loopback interface and launches the sender. Stop disposes the
 * host that Start saved.
 */
using System;
using System.IO;
using System.Diagnostics;
using Microsoft.Owin.Hosting;
using SolriRio.API;
using SolriRio.Quartz;
using SolriRio.Common;
using SolriRio.Update;

namespace SolriRio.Service
{
    public class FingerprintsApp
    {
        /// <summary>
        /// Set by Start and disposed by Stop, so Stop assumes Start has already run.
        /// </summary>
        protected IDisposable WebApplication;
        public void Start()
        {

            CloseUpgrade(ConstFile.PROCEAUTOUPGRADE);
            CloseUpgrade(ConstFile.PROCEAUTOUPGRADEVS);
            // Kill does not wait for the process to exit, so this pause gives the killed processes
            // time to end before their files are moved.
            System.Threading.Thread.Sleep(200);
            CopyFiles();

            WebApplication = WebApp.Start<WebPipeline>("http://127.0.0.1:27928");

            new FingerprintsSender().Start();//开启指纹发送器
        }

        public void Stop()
        {
            this.WebApplication.Dispose();
        }

        private void CopyFiles()
        {

            string baseurl = AppDomain.CurrentDomain.BaseDirectory + "\\";
            string path = baseurl + ConstFile.TEMPFOLDERNAME + "\\";

            if (Directory.Exists(path))
            {
                DirectoryInfo dir = new DirectoryInfo(path);
                foreach (var file in dir.GetFiles())
                {
                    // Zero-length files are skipped, so an empty copy never replaces a working
                    // one.
                    if (file.Length > 0)
                    {
                        try
                        {
                            // Only these two names are moved; any other file stays in the temp
                            // folder.
                            if (file.Name == "SolriRio.Update.dll"|| file.Name == "SolriRio.Autoupgrade.exe")
                            {
                                MoveFolderToOld(path + file.Name, baseurl + file.Name);
                            }



                        }
                        catch (Exception ex)
                        {
                            CommonHelper.AppLogger.InfoFormat(ex.ToString());
                        }
                       
                        
                    }
                }
            }
        }

        private  void MoveFolderToOld(string newPath,string oldPath)
        {

            try
            {
                // For "X.dll": an existing "X.dll.old" is deleted, "X.dll" is renamed to
                // "X.dll.old", then the new file takes its place. The delete comes first because
                // File.Move fails when the target already exists.
                if (System.IO.File.Exists(oldPath+ ".old"))
                {
                    System.IO.File.Delete(oldPath+ ".old");
                }
                if (System.IO.File.Exists(oldPath))
                {
                    System.IO.File.Move(oldPath, oldPath+ ".old");
                }
                System.IO.File.Move(newPath, oldPath);
            }
            catch (Exception e)
            {
                CommonHelper.AppLogger.InfoFormat(e.ToString());
            }

        }
        private  void CloseUpgrade(string proceName)
        {


            // No match gives an empty array, so nothing is killed.
            Process[] proceList = Process.GetProcessesByName(proceName);
            foreach (Process pro in proceList)
            {
                pro.Kill();
            }
            
        }
    }
}
