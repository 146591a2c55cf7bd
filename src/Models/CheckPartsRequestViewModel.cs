namespace Evtaren.Api.Models
{
    /// <summary>
    /// 按查询条件获取站位数据
    /// </summary>
    public class CheckPartsRequestViewModel
    {
        /// <summary>
        /// 设备所属系统序号
        /// </summary>
        public string systemId { get; set; }
    }
}
