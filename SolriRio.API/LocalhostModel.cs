/*
 * Data shapes used by HttpClientHelper: LocalhostCache entries are filtered by FPMode in
 * GetCacheList, and RequestModel carries the request ids and URL.
 */
using System;

namespace SolriRio.API
{
    public class LocalhostCache
    {
        public Int64 FpId { get; set; }

        public string FpStr { get; set; }

        public string MemberId { get; set; }

        public Data.FPMode FPMode { get; set; }

        public OperatorType OperatorType { get; set; }
    }

    public class RequestModel
    {
        /// <summary>
        /// CId is matched against ShopId and PId against ParentId; HttpClientHelper lower-cases
        /// both, and RefreshUrl, in place.
        /// </summary>
        public string CId { get; set; }

        public string PId { get; set; }

        public SolriRio.Data.FPMode FPMode { get; set; }

        public string[] Ids { get; set; }

        public string RefreshUrl { get; set; }
    }

    public enum OperatorType
    {
        Insert = 0,

        Update = 1,

        Delete = 2,
    }
}
