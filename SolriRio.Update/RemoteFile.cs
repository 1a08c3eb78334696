/*
 * Builds an update entry from one manifest XML node using its lastver, size, fileName and url
 * attributes; a missing attribute or a size that is not an integer throws, and ParseRemoteXml
 * catches that.
 */
using System;
using System.Xml;

namespace SolriRio.Update
{
    /// <summary>
    /// 远程服务器文件信息类
    /// </summary>
    public class RemoteFile : Updatefile
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="node">XML文件里的文件节点</param>
        public RemoteFile(XmlNode node)
        {
            LastVer = node.Attributes["lastver"].Value;
            Size = Convert.ToInt32(node.Attributes["size"].Value);
            FileName = node.Attributes["fileName"].Value;
            Url = node.Attributes["url"].Value;
        }
    }
}
