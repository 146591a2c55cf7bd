/*
 * Plain data record pairing a guid and cpid with an integer rlevel, a JSON content string and an
 * outline flag.
 */
namespace Evtaren.Api.Models
{
    /// <summary>
    /// 站位
    /// </summary>
    public class MultiSysBaseModel
    {
        public string guid { get; set; }
        public string cpid { get; set; }
        public int rlevel { get; set; }
        public string ContentJson { get; set; }
        public bool nodrawoutline { get; set; }
    }
}
