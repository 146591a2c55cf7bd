using Evtaren.API.Entity;

namespace Evtaren.Api.Models
{
    /// <summary>
    /// 诊断结果对象
    /// </summary>
    public class ResultsViewModel : Results
    {
        /// <summary>
        /// 诊断意见
        /// </summary>
        public string doctor_diag { get; set; }

        /// <summary>
        /// This value is serialized next to the members inherited from Results.
        /// </summary>
        public string cpid { get; set; }

        /// <summary>
        /// 获取诊断结果检测结果(去锈线)
        /// </summary>
        public string ContentJson { get; set; }
    }
}
