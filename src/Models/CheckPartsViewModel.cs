/*
 * Plain data holder for one part record: a guid, two name strings (partname, partname_en) and
 * three boolean flags.
 */
namespace Evtaren.Api.Models
{
    /// <summary>
    /// 站位
    /// </summary>
    public class CheckPartsViewModel
    {
        public string guid { get; set; }
        public string partname { get; set; }
        public string partname_en { get; set; }
        public bool isDefault { get; set; }
        public bool isActive { get; set; }
        public bool nodrawoutline { get; set; }
    }
}
