using System;

namespace Evtaren.Api.Models
{
    /// <summary>
    /// ROI诊断病理习性
    /// </summary>
    public class RoiPathologyViewModel
    {
        /// <summary>
        /// 诊断ID
        /// </summary>
        public string ResultId { get; set; }
        /// <summary>
        /// 是否存在病理切片 或 是否是动态病灶
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// 病理分类
        /// </summary>
        public string Pathology { get; set; }
    }
}
