/*
 * Describes the local install: LoadConfig records each file directly in the given directory
 * (subfolders are not scanned) with its name, length, file-version string and directory, and
 * builds the manifest URL from ConstFile.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace SolriRio.Update
{
    /// <summary>
    /// 配置文件读取类
    /// </summary>
    public class Config
    {
        /// <summary>
        /// 服务器配置文件
        /// </summary>
        public string ServerUrl { get; set; }
        /// <summary>
        /// 配置文件列表
        /// </summary>
        public List<Updatefile> UpdateFileList { get; set; }
        /// <summary>
        /// 遍历文件夹
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <param name="dicInfo">The directory info.</param>
        /// <returns></returns>
        private static List<Updatefile> PopuAllDirectory(string directory, DirectoryInfo dicInfo)
        {
            List<Updatefile> files = new List<Updatefile>();
            //遍历文件夹
            foreach (FileInfo fileInfo in dicInfo.GetFiles())
            {
                // FileVersion is null for files without version info, such as plain xml files; Url
                // holds the local directory, not a server address.
                files.Add(new Updatefile { FileName = fileInfo.Name, Size = fileInfo.Length, LastVer = FileVersionInfo.GetVersionInfo(fileInfo.FullName).FileVersion, Url = directory });
            }
            return files;
        }
        /// <summary>
        /// The configuration file path.
        /// </summary>
        public static Config LoadConfig(string path)
        {
            DirectoryInfo dicInfo = new DirectoryInfo(path);
            // No config file is read; everything comes from the directory scan and from constants.
            return new Config
             {
                 UpdateFileList = PopuAllDirectory(path, dicInfo),
                 ServerUrl = ConstFile.SERVICEURL + ConstFile.CONFIGFILE
             };
        }
    }
}
