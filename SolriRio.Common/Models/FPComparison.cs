/*
 * Carries a 1:N result: Identify fills FPId and Score, and DBIdentify sets StrFPTemplate to the
 * finger read.
 */
namespace SolriRio.Common.Models
{
    /// <summary>
    /// 指纹比对结果
    /// </summary>
    public class FPComparison
    {
        public long FPId { get; set; }

        public string StrFPTemplate { get; set; }

        public string PersonId { get; set; }

        public string FPServiceId { get; set; }

        public int Score { get; set; }
    }
}
