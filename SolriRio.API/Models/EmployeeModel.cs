/*
 * Plain data shape for an employee record, carrying shop and parent ids, the stored fingerprint
 * string, a version number and a sync status.
 */
using System;

namespace SolriRio.API.Models
{
    public class EmployeeModel
    {
        public string ShopId { get; set; }

        public string ParentId { get; set; }

        public string EmployeeId { get; set; }

        public string Fingerprint { get; set; }

        public string OldCode { get; set; }

        public int Version { get; set; }

        /// <summary>
        /// 可处理多个ID同步
        /// </summary>
        public string[] Ids { get; set; }

        public string FPId { get; set; }

        /// <summary>
        /// 是否同步 1=是，0=否
        /// </summary>
        public Data.CommonStatus CommonStatus { get; set; }
    }
}
