namespace SolriRio.Update
{
    public class ConstFile
    {
        /// <summary>
        /// 临时文件夹名称
        /// </summary>
        public const string TEMPFOLDERNAME = "FingersUpdateFiles";
        /// <summary>
        /// 远程地放
        /// </summary>
        public static readonly string SERVICEURL = System.Configuration.ConfigurationManager.AppSettings["SERVICEURL"] ?? "http://updates.fingerprint.example/FPAutoUpdate/";
        /// <summary>
        /// 网络地址
        /// </summary>
        public const string NETNAME = "updates.fingerprint.example";
        /// <summary>
        /// 配置文件
        /// </summary>
        public const string CONFIGFILE = "AutoupdateService.xml";
        /// <summary>
        /// 外部网络
        /// </summary>
        public static readonly string WENNET = System.Configuration.ConfigurationManager.AppSettings["WENNET"] ?? "www.baidu.com";
        /// <summary>
        /// 升级进程名
        /// </summary>
        public const string PROCEAUTOUPGRADE = "SolriRio.Autoupgrade";
        /// <summary>
        /// 升级进程名
        /// </summary>
        public const string PROCEAUTOUPGRADEVS = "SolriRio.Autoupgrade.vshost";
        /// <summary>
        /// 升级进程名
        /// </summary>
        public const string PROCESERVICE = "SolriRio.Service";
    }
}
