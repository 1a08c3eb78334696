namespace SolriRio.Update
{
    /// <summary>
    /// Details of one file in the update list; RemoteFile fills them from XML.
    /// </summary>
    public class Updatefile
    {
        /// <summary>
        /// 文件网络地址
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// 最后修改版本号
        /// </summary>
        public string LastVer { get; set; }
        /// <summary>
        /// 文件大小
        /// </summary>
        public long Size { get; set; }
    }
}
