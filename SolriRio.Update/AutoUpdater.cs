/*
 * Downloads files listed in a server XML manifest and swaps them into the application's base
 * directory, keeping each replaced file as a .old backup. The constructor scans the local files,
 * stops the running service and waits until the network answers. Update compares the manifest with
 * that scan, checks that every queued file exists on the server, and hands the queue to
 * ProcDownload on a thread-pool thread. ProcDownload fetches the files one at a time into a temp
 * folder and installs them only if all succeeded, then starts the service if it is not running.
 * RollBack reverses the swap for the items Update queued.
 */
using System;
using System.Net;
using System.Xml;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Net.NetworkInformation;

namespace SolriRio.Update
{
    /// <summary>
    /// 自动更新实现类
    /// </summary>
    public class AutoUpdater : IAutoUpdater
    {
        #region 变量
        /// <summary>
        /// Snapshot of the base directory's files taken in the constructor; Update compares its
        /// version strings against the server manifest.
        /// </summary>
        private Config config;
        /// <summary>
        /// 需要下载升级的文件列表集合
        /// </summary>
        List<Updatefile> downloadFileListTemp = new List<Updatefile>();
        /// <summary>
        /// 需要下载升级的文件列表
        /// </summary>
        private List<Updatefile> downloadFileList = new List<Updatefile>();
        /// <summary>
        /// 所有文件列表
        /// </summary>
        private List<Updatefile> allFileList = new List<Updatefile>();
        /// <summary>
        /// 下载信号
        /// </summary>
        private ManualResetEvent evtDownload;
        /// <summary>
        /// 每个文件下载信号
        /// </summary>
        private ManualResetEvent evtPerDownload;
        /// <summary>
        /// 下载客户端
        /// </summary>
        private WebClient clientDownload;
        #endregion

        #region 函数方法
        /// <summary>
        /// 构造函数
        /// </summary>
        public AutoUpdater()
        {
            // Local files are scanned before anything is downloaded, so Update sees the versions
            // currently installed.
            config = Config.LoadConfig(AppDomain.CurrentDomain.BaseDirectory);
            // Kills every running process with the service's name so its files are not held open
            // while being replaced; StartFingerprint starts it again later.
            CloseUpgrade(ConstFile.PROCESERVICE);

            // Blocks the constructor and retries once per second until a ping to the configured
            // host succeeds, so with no network the constructor never returns.
            while (!ConnectService(ConstFile.WENNET))
            {
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// 连接服务
        /// </summary>
        /// <param name="wanName"></param>
        private Boolean ConnectService(string wanName)
        {
            // Returns true only for a Success reply; a timeout or other status gives false, and an
            // exception from Send (for example an unresolvable host) is logged and also gives
            // false.
            Ping ping = new Ping();
            try
            {
                if (ping.Send(wanName).Status == IPStatus.Success)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                CommonHelper.AppLogger.InfoFormat("不能访问外网：" + e.ToString());
            }
            finally
            {
                ping.Dispose();
            }
            return false;
        }

        /// <summary>
        /// 升级
        /// </summary>
        public void Update()
        {
            // Keyed by fileName; it is empty when the manifest could not be read, so nothing is
            // queued below and the service is simply started again.
            Dictionary<String, RemoteFile> remoteFiles = ParseRemoteXml(config.ServerUrl);

            if (remoteFiles.Count > 0)
            {
                foreach (Updatefile serverFile in config.UpdateFileList)
                {
                    // Local files that are absent from the manifest are left alone.
                    if (remoteFiles.ContainsKey(serverFile.FileName))
                    {
                        RemoteFile remoteFile = remoteFiles[serverFile.FileName];

                        string LastRemoteVer = remoteFile.LastVer;
                        string LastLocalVer = serverFile.LastVer;

                        if (serverFile.FileName.EndsWith(".xml") || (LastRemoteVer != LastLocalVer))
                        {
                            // The same RemoteFile goes into all three lists: downloadFileList is
                            // the work queue that ProcDownload empties, allFileList is the set to
                            // install, and downloadFileListTemp is the set RollBack restores.
                            downloadFileList.Add(remoteFile);
                            allFileList.Add(remoteFile);
                            downloadFileListTemp.Add(remoteFile);
                        }
                        // The name is removed whether or not it was queued, so afterwards the
                        // dictionary holds only server files that have no local counterpart.
                        remoteFiles.Remove(serverFile.FileName);
                    }
                }
            }
            // Server-only files are queued as new installs. Example: local A.dll 1.0 against
            // server 1.1 is queued above, B.dll at equal versions is dropped, and server-only
            // C.dll is queued here.
            foreach (var kv in remoteFiles)
            {
                downloadFileList.Add(kv.Value);
                allFileList.Add(kv.Value);
                downloadFileListTemp.Add(kv.Value);
            }
            Boolean isDownFile = true;
            foreach (Updatefile item in downloadFileList)
            {
                // Existence is checked at SERVICEURL plus the name, while ProcDownload fetches
                // from each file's own url attribute; a single missing file cancels the whole
                // download.
                if (!RemoteFileExists(ConstFile.SERVICEURL + item.FileName))
                {
                    isDownFile = false;
                }
            }
            // StartDownload only queues the work, so this log line is written before any file has
            // been fetched.
            if (isDownFile && downloadFileList.Count > 0)
            {
                StartDownload();
                CommonHelper.AppLogger.InfoFormat("自动升级成功，更新文件数：" + downloadFileList.Count);
            }
            else
            {
                // Nothing to install, or a file is missing on the server: the service is just
                // brought back up on the current files.
                StartFingerprint();
            }
        }
        /// <summary>
        /// 回滚
        /// </summary>
        public void RollBack()
        {
            // Only files queued by the last Update are restored; without a prior Update the list
            // is empty and nothing happens.
            foreach (Updatefile item in downloadFileListTemp)
            {
                string folderUrl = CommonUtility.GetFolderUrl(item);
                string filePath = string.Empty;
                try
                {
                    if (!string.IsNullOrEmpty(folderUrl))
                    {
                        // GetFolderUrl returns a single backslash, so this branch runs and
                        // Substring(1) leaves an empty subfolder, which gives the base directory
                        // plus the file name.
                        filePath = Path.Combine(CommonUtility.SystemBinUrl + folderUrl.Substring(1), item.FileName);
                    }
                    else
                    {
                        filePath = Path.Combine(CommonUtility.SystemBinUrl, item.FileName);
                    }
                    // A trailing underscore is dropped before the .old backup is looked up.
                    if (filePath.EndsWith("_"))
                    {
                        filePath = filePath.Substring(0,filePath.Length-1);
                    }

                    // The updater's own two files are never renamed to .old during install, so
                    // they have no backup to restore.
                    if (item.FileName != "SolriRio.Update.dll" && item.FileName != "SolriRio.Autoupgrade.exe")
                    {
                        // The backup path goes first: the live file is moved aside to
                        // name.old.old, and name.old is moved back to the live name.
                        RollBackFolderToOld(filePath + ".old", filePath);
                    }
                }
                catch (Exception ex)
                {
                    // Each file is handled on its own; a failure is logged and the loop goes on to
                    // the next file.
                    CommonHelper.AppLogger.InfoFormat(ex.ToString());
                }
            }
        }

        /// <summary>
        /// 开始下载文件
        /// </summary>
        private void StartDownload()
        {
            // The event is created signaled and then reset, so it starts unsignaled; ProcDownload
            // polls it as its stop flag. The work runs on a pool thread, so Update returns at
            // once.
            evtDownload = new ManualResetEvent(true);
            evtDownload.Reset();
            ThreadPool.QueueUserWorkItem(new WaitCallback(ProcDownload));
        }
        /// <summary>
        /// 解析远程XML配置文件
        /// </summary>
        /// <param name="xml">远程XML地址</param>
        /// <returns>需要下载的文件列表</returns>
        private Dictionary<String, RemoteFile> ParseRemoteXml(String xml)
        {
            Dictionary<String, RemoteFile> remoteFiles = new Dictionary<string, RemoteFile>();
            try
            {
                // XmlReader.Create fetches the manifest from the URL itself; DTDs are ignored and
                // no resolver is set, so no external DTD or entity is loaded.
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(xml, settings))
                {
                    doc.Load(reader);
                }
                // Every child of the root must carry fileName, lastver, size and url. A child
                // without them, or a repeated fileName (Dictionary.Add throws), stops parsing, and
                // the entries read so far are returned.
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    remoteFiles.Add(node.Attributes["fileName"].Value, new RemoteFile(node));
                }
            }
            catch (Exception e)
            {
                CommonHelper.AppLogger.InfoFormat("读取远程xml文件错误：" + e.ToString());
            }

            return remoteFiles;
        }

        ///  <summary>
        ///  下载文件并替换
        ///  </summary> 
        ///  <param name="o"></param>
        private void ProcDownload(object o)
        {
            // All downloads land in the temp folder under the base directory before anything is
            // installed.
            string folderUrl = Path.Combine(CommonUtility.SystemBinUrl, ConstFile.TEMPFOLDERNAME);
            if (!Directory.Exists(folderUrl))
            {
                Directory.CreateDirectory(folderUrl);
            }
            // This is the per-file signal: the completion handler sets it and the loop waits on
            // it, which turns each asynchronous download into a sequential one.
            evtPerDownload = new ManualResetEvent(false);
            try
            {
                // evtDownload is set only after installation, so this loop runs until the queue is
                // empty or a download fails.
                while (!evtDownload.WaitOne(0, false))
                {
                    if (downloadFileList.Count == 0)
                    {
                        break;
                    }

                    // The loop always takes the head of the queue and removes it only after a
                    // successful download, so a failure leaves that file and every later one
                    // queued.
                    Updatefile file = downloadFileList[0];

                    // A new client is made for each file and uses the system proxy, with the
                    // current user's default credentials for both the proxy and the server.
                    clientDownload = new WebClient();
                    clientDownload.Proxy = WebRequest.GetSystemWebProxy();
                    clientDownload.Proxy.Credentials = CredentialCache.DefaultCredentials;
                    clientDownload.Credentials = CredentialCache.DefaultCredentials;

                    Exception downloadError = null;
                    // The handler records the error (null on success) and releases the waiting
                    // loop; it runs on another thread.
                    clientDownload.DownloadFileCompleted += (sender, e) =>
                    {
                        try
                        {
                            downloadError = e.Error;
                            evtPerDownload.Set();
                        }
                        catch (Exception error)
                        {
                            CommonHelper.AppLogger.InfoFormat(error.ToString());
                        }
                    };
                    // The event is reset before the download starts so the wait below cannot pass
                    // on the previous file's signal.
                    evtPerDownload.Reset();

                    // With the single backslash from GetFolderUrl, the target becomes the temp
                    // folder path plus a backslash, which is the temp folder itself.
                    string folderUrlFile = CommonUtility.GetFolderUrl(file);
                    if (!string.IsNullOrEmpty(folderUrlFile))
                    {
                        folderUrl = Path.Combine(CommonUtility.SystemBinUrl, ConstFile.TEMPFOLDERNAME);
                        folderUrl += folderUrlFile;
                    }
                    else
                    {
                        folderUrl = Path.Combine(CommonUtility.SystemBinUrl, ConstFile.TEMPFOLDERNAME);
                    }

                    // The download URL is the manifest's url attribute with the file name
                    // appended; the file object is passed as user state.
                    clientDownload.DownloadFileAsync(new Uri(file.Url + file.FileName), Path.Combine(folderUrl, file.FileName), file);
                    evtPerDownload.WaitOne();

                    // The client is disposed before the error check so that a failed download does
                    // not leave it open.
                    clientDownload.Dispose();
                    clientDownload = null;
                    if (downloadError != null)
                    {
                        // The error is rethrown to leave the loop; the catch below logs it, and
                        // the queue that is still not empty then skips installation.
                        throw downloadError;
                    }

                    downloadFileList.Remove(file);
                }
            }
            catch (Exception e)
            {
                CommonHelper.AppLogger.InfoFormat(e.ToString());
            }
            // Any file left in the queue means a download failed: nothing is installed, the files
            // already fetched stay in the temp folder, and the service is started on the current
            // files.
            if (downloadFileList.Count > 0)
            {
                StartFingerprint();
                return;
            }
            // Install phase: each file in allFileList is moved from the temp folder into place.
            foreach (Updatefile item in allFileList)
            {
                string folderUrlFile = CommonUtility.GetFolderUrl(item);
                string newfilePath = string.Empty;
                string oldfilePath = string.Empty;
                try
                {
                    // The first path is the installed file in the base directory and the second is
                    // its downloaded copy in the temp folder; with GetFolderUrl's backslash the
                    // non-empty branch is the one taken.
                    if (!string.IsNullOrEmpty(folderUrlFile))
                    {
                        newfilePath = Path.Combine(CommonUtility.SystemBinUrl + folderUrlFile.Substring(1), item.FileName);
                        oldfilePath = Path.Combine(CommonUtility.SystemBinUrl + ConstFile.TEMPFOLDERNAME + folderUrlFile, item.FileName);
                    }
                    else
                    {
                        newfilePath = Path.Combine(CommonUtility.SystemBinUrl, item.FileName);
                        oldfilePath = Path.Combine(CommonUtility.SystemBinUrl + ConstFile.TEMPFOLDERNAME, item.FileName);
                    }
                    // Entries whose manifest size is zero or less are skipped and never installed.
                    if (item.Size <= 0)
                    {
                        continue;
                    }
                    // Makes sure the target subfolder exists; with an empty remainder this is the
                    // base directory itself.
                    if (!string.IsNullOrEmpty(folderUrlFile))
                    {
                        string url = CommonUtility.SystemBinUrl + folderUrlFile.Substring(1);
                        if (!Directory.Exists(url))
                        {
                            Directory.CreateDirectory(url);
                        }
                    }
                    // The updater's own dll and exe are not moved here, so their new copies stay
                    // in the temp folder.
                    if (item.FileName != "SolriRio.Update.dll" && item.FileName != "SolriRio.Autoupgrade.exe")
                    {
                        // The installed file is moved to name.old, replacing any earlier .old, and
                        // then the downloaded copy is moved into its place. If the downloaded copy
                        // is missing, the file is left renamed to .old and the error is logged.
                        MoveFolderToOld(newfilePath, oldfilePath);
                    }
                }
                catch (Exception ex)
                {
                    CommonHelper.AppLogger.InfoFormat(ex.ToString());
                }

            }
            // This is reached only with an empty queue, because a queue that is not empty returned
            // above.
            if (downloadFileList.Count == 0)
            {
                foreach (Updatefile item in downloadFileListTemp)
                {
                    // Looks for a backup at the item's url attribute plus the name plus .old; when
                    // one is found it is deleted and the item is dropped from allFileList.
                    if (File.Exists(item.Url + item.FileName + ".old"))
                    {
                        try
                        {
                            File.Delete(item.Url + item.FileName + ".old");
                        }
                        catch (Exception ex)
                        {
                            CommonHelper.AppLogger.InfoFormat(ex.ToString());
                        }
                        
                        allFileList.Remove(item);
                    }

                }
                // After a full install the service is started again.
                StartFingerprint();
            }
            // The stop flag is signaled only on this completed path; the early return above leaves
            // it unsignaled.
            evtDownload.Set();
        }
        /// <summary>
        /// 获得文件是否存在
        /// </summary>
        /// <param name="fileUrl">
        /// 在线文件地址
        /// </param>
        /// <returns></returns>
        public static Boolean RemoteFileExists(string fileUrl)
        {
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            try
            {
                // Issues a GET, and a non-success status throws from GetResponse and gives false.
                // A ContentLength of -1 (no length sent) still counts as existing; only an
                // explicit zero length is treated as missing.
                request = (HttpWebRequest)WebRequest.Create(fileUrl);
                response = (HttpWebResponse)(request.GetResponse());
                if (response.ContentLength != 0)
                {
                    if (request != null)
                        request.Abort();
                    if (response != null)
                        response.Close();

                    return true;
                }
            }
            catch (Exception error)
            {
                CommonHelper.AppLogger.InfoFormat("RemoteFileExists：" + error.ToString());
            }
            finally
            {
                if (request != null)
                    request.Abort();
                if (response != null)
                    response.Close();

            }
            return false;
        }
        /// <summary>
        /// 拷贝目录
        /// </summary>
        /// <param name="oldPath">旧目录</param>
        /// <param name="newPath">新目录</param>
        private void MoveFolderToOld(string oldPath, string newPath)
        {
            // oldPath is the installed name that receives the file and newPath is the source.
            // Deleting oldPath.old first is needed because File.Move fails when the target name
            // already exists.
            try
            {
                //文件存在 则先删除old文件  
                if (File.Exists(oldPath + ".old"))
                {
                    File.Delete(oldPath + ".old");
                }
                //只滚动老的文件
                if (File.Exists(oldPath))
                {
                    // Rolls the current file aside so the installed name is free for the final
                    // move.
                    File.Move(oldPath, oldPath + ".old");
                }
                //新文件重命名  
                File.Move(newPath, oldPath);

            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat(ex.ToString());
            }
        }
        /// <summary>
        /// Reverses MoveFolderToOld as RollBack calls it: oldPath is the name.old backup and
        /// newPath the live file. The live file goes to name.old.old, replacing any earlier one,
        /// and the backup comes back to the live name; with no backup the last move throws and is
        /// logged, leaving the live file renamed.
        /// </summary>
        private void RollBackFolderToOld(string oldPath, string newPath)
        {
            try
            {
                //文件存在 则先删除old文件  
                if (File.Exists(oldPath + ".old"))
                {
                    File.Delete(oldPath + ".old");
                }
                //只滚动老的文件
                if (File.Exists(newPath))
                {
                    File.Move(newPath, oldPath + ".old");
                }
                //新文件重命名  
                File.Move(oldPath, newPath);
            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat(ex.ToString());
            }
        }
        /// <summary>
        /// P启动服务
        /// </summary>
        public static void StartFingerprint()
        {
            try
            {
                string filePath = CommonUtility.SystemBinUrl;
                // The service executable is started from the base directory only when no process
                // with the service name is running and the file exists.
                if (!IfExist(ConstFile.PROCESERVICE)
                    && File.Exists(filePath + "\\SolriRio.Service.exe"))
                {
                    StartExe(filePath, "SolriRio.Service.exe");
                }
            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat(ex.ToString());
            }
        }
        /// <summary>
        /// 执行Exe文件
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="fileName"></param>
        private static void StartExe(string filePath, string fileName)
        {
            Process p = new Process();
            try
            {
                // With shell execute on, the bare file name is found through WorkingDirectory; the
                // started process is not waited on.
                p.StartInfo.UseShellExecute = true;
                p.StartInfo.WorkingDirectory = filePath;
                p.StartInfo.FileName = fileName;
                p.Start();
            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat(ex.ToString());
            }
        }
        /// <summary>
        /// 判断是否存在
        /// </summary>
        /// <param name="processName"></param>
        /// <returns></returns>
        private static Boolean IfExist(string processName)
        {
            Boolean exists = false;
            // Process names are matched without the .exe extension, so the constant name finds
            // running instances.
            Process[] myproc = Process.GetProcessesByName(processName);
            if (myproc.Length != 0)
            {
                exists = true;
            }
            return exists;
        }
        /// <summary>
        /// 关闭进程
        /// </summary>
        /// <param name="proceName"></param>
        private static void CloseUpgrade(string proceName)
        {
            try
            {
                // Kills every matching process without waiting for it to exit; a failure on one
                // ends the loop and is logged.
                Process[] mypro = Process.GetProcessesByName(proceName);
                foreach (Process item in mypro)
                {
                    item.Kill();
                }
            }
            catch (Exception ex)
            {
                CommonHelper.AppLogger.InfoFormat(ex.ToString());
            }
        }
        #endregion
    }
}
