/*
 * Holds the template that Registration accepts; Registration clears PersonId.
 */
namespace SolriRio.Common.Models
{
    /// <summary>
    /// 登记的指纹
    /// </summary>
    public class Fingerprints
    {
        public string PersonId { get; set; }

        public string StrFPTemplate { get; set; }
    }
}
