/*
 * Shared path helpers: SystemBinUrl, the base directory used as the install root; GetFolderUrl,
 * which AutoUpdater uses to build folder paths; and a restart routine.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;

namespace SolriRio.Update
{
    /// <summary>
    /// 公共类
    /// </summary>
    public class CommonUtility
    {
        /// <summary>
        /// bin 路径
        /// </summary>
        public static string SystemBinUrl = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// 刷新客户端
        /// </summary>
        public static void RestartApplication()
        {
            // Launches a fresh copy of this executable and then ends the current process with exit
            // code 0.
            Process.Start(Application.ExecutablePath);
            Environment.Exit(0);
        }
        /// <summary>
        /// 获取文件所在文件夹
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static string GetFolderUrl(Updatefile file)
        {
            string DivisionStr = @"\";
            var fileUrl = file.Url;
            // Takes the part of the URL after the first / found from index 15 on, and creates the
            // temp folder if that part still contains a /; the method returns a single backslash
            // in every case.
            int fileIndex = fileUrl.IndexOf("/", 15) + 1;
            string folder = fileUrl.Substring(fileIndex);
            if (folder.IndexOf("/") != -1)
            {
                string tempPath = SystemBinUrl + ConstFile.TEMPFOLDERNAME + DivisionStr;
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }
            }
            return DivisionStr;
        }
    }
}
