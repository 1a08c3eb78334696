/*
 * Exercises AutoupgradeApp and AutoUpdater against a local HTTP server that Serve starts at
 * ConstFile.SERVICEURL with an update list and its files. The constructor resets a temporary bin
 * folder holding notes.txt at v1, and CommonUtility.SystemBinUrl points the updater there. The
 * last test instead uses the real bin folder so the service can be started, then finds and kills
 * it through /proc.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using SolriRio.Autoupgrade;
using SolriRio.Update;
using Xunit;

namespace SolriRio.Tests
{
    public class AutoupgradeTests
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";

        /// <summary>
        /// The updater's bin folder for the update tests: one without SolriRio.Service.exe.
        /// </summary>
        private static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName + "/";

        private static readonly string Notes = Dir + "notes.txt";

        /// <summary>
        /// A local update server: the files at ConstFile.SERVICEURL, listed in its AutoupdateService.xml
        /// with their lengths (zero.txt with size 0) and url as the folder to download them from.
        /// </summary>
        private static HttpListener Serve(Dictionary<string, string> files, string url = null)
        {
            // The list is built before it is added to the map, so it does not name itself; every
            // entry gets lastver 9, and size is the content's length, except zero.txt, which is
            // listed as 0 whatever its content.
            files["AutoupdateService.xml"] = "<files>" + string.Concat(files.Select(f =>
                $"<file fileName=\"{f.Key}\" lastver=\"9\" size=\"{(f.Key == "zero.txt" ? 0 : f.Value.Length)}\" url=\"{url ?? ConstFile.SERVICEURL}\" />")) + "</files>";
            var listener = new HttpListener();
            listener.Prefixes.Add(ConstFile.SERVICEURL);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    // Answers by the last path segment only; a name not in the map throws inside
                    // the task and ends the serving loop.
                    var context = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes(files[Path.GetFileName(context.Request.Url.AbsolutePath)]);
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        /// <summary>
        /// notes.txt at v1 with no backup, in a bin folder without SolriRio.Service.exe that ends with a
        /// separator, as the program's does (the test domain's lacks it).
        /// </summary>
        public AutoupgradeTests()
        {
            // Runs before each test, since xUnit makes a new instance for each one; Dir itself is
            // static and shared by all tests of the class.
            CommonUtility.SystemBinUrl = Dir;
            Environment.CurrentDirectory = Path.GetTempPath();
            File.WriteAllText(Notes, "v1");
            File.Delete(Notes + ".old");
            File.Delete(Dir + "new.txt");
            if (Directory.Exists(Dir + ConstFile.TEMPFOLDERNAME))
            {
                Directory.Delete(Dir + ConstFile.TEMPFOLDERNAME, true);
            }
        }

        [Fact]
        public void Update_SwapsChangedAndNewFiles_PastAZeroSizeOne_AndLeavesTheUpdaterInFingersUpdateFiles()
        {
            using (Serve(new Dictionary<string, string> { ["notes.txt"] = "v2", ["zero.txt"] = "0", ["new.txt"] = "new", ["SolriRio.Update.dll"] = "updater" }))
            {
                new AutoupgradeApp().Start();
                // The test waits up to 20 seconds for new.txt before checking the other files.
                Helpers.Until(() => File.Exists(Dir + "new.txt"));
            }
            Assert.Equal("v2", File.ReadAllText(Notes));
            Assert.Equal("v1", File.ReadAllText(Notes + ".old"));
            Assert.Equal("updater", File.ReadAllText(Dir + "FingersUpdateFiles/SolriRio.Update.dll"));
            Assert.False(File.Exists(Dir + "SolriRio.Update.dll"));
        }

        [Fact]
        public void RollBack_AfterAnUpdate_PutsTheOldCopyBack()
        {
            using (Serve(new Dictionary<string, string> { ["notes.txt"] = "v2" }))
            {
                IAutoUpdater updater = new AutoUpdater();
                updater.Update();
                // Both files existing means notes.txt was swapped and its v1 copy was kept as
                // notes.txt.old.
                Helpers.Until(() => File.Exists(Notes + ".old") && File.Exists(Notes));
                updater.RollBack();
            }
            Assert.Equal("v1", File.ReadAllText(Notes));
        }

        [Fact]
        public void Update_WithAnUnreadableRemoteList_ChangesNothing()
        {
            // No server listens in this test, so fetching AutoupdateService.xml fails.
            new AutoupgradeApp().Start();
            Assert.Equal("v1", File.ReadAllText(Notes));
            Assert.False(File.Exists(Notes + ".old"));
        }

        [Fact]
        public void Update_WhenADownloadFails_KeepsTheFile_AndStartsTheServiceInTheBinFolder()
        {
            CommonUtility.SystemBinUrl = Bin;
            Environment.CurrentDirectory = Bin;
            File.WriteAllText(Bin + "notes.txt", "v1");
            int killed = 0;
            try
            {
                // The list's urls have FPAutoUpdate replaced by gone, a path this server does not
                // serve, so downloading notes.txt fails while the list itself is read.
                using (Serve(new Dictionary<string, string> { ["notes.txt"] = "v2" }, ConstFile.SERVICEURL.Replace("FPAutoUpdate", "gone")))
                {
                    new AutoupgradeApp().Start();
                    // The service counts as started once its Web API answers QueryFingerPrint.
                    Helpers.Until(() => Answers());
                }
            }
            finally
            {
                // Linux only: each numeric /proc entry is a process, and its cmdline is matched
                // against the service exe; errors from processes that exit meanwhile are ignored.
                foreach (string proc in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
                {
                    try
                    {
                        if (File.ReadAllText(proc + "/cmdline").Contains("SolriRio.Service.exe"))
                        {
                            var service = Process.GetProcessById(int.Parse(Path.GetFileName(proc)));
                            service.Kill();
                            service.WaitForExit();
                            killed++;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // Exactly one running service is expected, the one started from the bin folder.
            Assert.Equal(1, killed);
            Assert.Equal("v1", File.ReadAllText(Bin + "notes.txt"));
        }

        private static bool Answers()
        {
            try
            {
                // Any failure, such as a refused connection or an unparsable body, means not yet.
                Helpers.Get("QueryFingerPrint?fpModel=0");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
