/*
 * Entities of the local database and the two enums Member uses; EF Core stores the enum values as
 * their integers and takes each Id as the generated key.
 */
namespace SolriRio.Data
{
    /// <summary>
    /// 会员或员工的一枚指纹
    /// </summary>
    public class Member
    {
        public long Id { get; set; }

        public string ShopId { get; set; }

        public string ParentId { get; set; }

        public string MemberId { get; set; }

        public string Fingerprint { get; set; }

        public int Version { get; set; }

        public string FPId { get; set; }

        public FPMode FPMode { get; set; }

        public CommonStatus CommonStatus { get; set; }
    }

    /// <summary>
    /// 已下载员工指纹的门店
    /// </summary>
    public class SystemConfiguration
    {
        public long Id { get; set; }

        /// <summary>
        /// RefreshShopsJob posts each row's ShopId and ParentId as CId and PId.
        /// </summary>
        public string ShopId { get; set; }

        public string ParentId { get; set; }
    }

    /// <summary>
    /// 键值配置
    /// </summary>
    public class WordBook
    {
        public long Id { get; set; }

        public string FPKey { get; set; }

        public string FPValue { get; set; }
    }

    public enum FPMode
    {
        Member = 0,

        Employee = 1,
    }

    public enum CommonStatus
    {
        Active = 0,

        Deleted = 1,
    }
}
