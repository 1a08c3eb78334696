namespace SolriRio.API.Models
{
    /// <summary>
    /// 会员卡数据模型
    /// </summary>
    public class MemberModel
    {
        public string ShopId { get; set; }

        public string ParentShopId { get; set; }

        public string MemberId { get; set; }

        public int FPVersion { get; set; }

        /// <summary>
        /// 点击机ID
        /// </summary>
        public string FPId { get; set; }

        /// <summary>
        /// 指纹加密字符
        /// </summary>
        public string FPStr { get; set; }

        /// <summary>
        /// False unless set.
        /// </summary>
        public bool IsUpdate { get; set; }

        /// <summary>
        /// 是否同步 1=是，0=否
        /// </summary>
        public Data.CommonStatus CommonStatus { get; set; }
    }
}
