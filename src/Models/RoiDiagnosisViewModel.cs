namespace Evtaren.Api.Models
{
    /// <summary>
    /// ROI诊断建议对象
    /// </summary>
    public class RoiDiagnosisViewModel
    {
        /// <summary>
        /// 检查编号
        /// </summary>
        public string CheckId { get; set; }
        /// <summary>
        /// 诊断意见
        /// </summary>
        public string Diagnosis { get; set; }
    }
}
