namespace Evtaren.Api.Models
{
    /// <summary>
    /// ROI放大倍率对象
    /// </summary>
    public class RoiMachineRateViewModel
    {
        /// <summary>
        /// 检查编号
        /// </summary>
        public string CheckId { get; set; }
        /// <summary>
        /// 放大倍率
        /// </summary>
        public string Rate { get; set; }
    }
}
