using System.Web.Http.Controllers;
using Newtonsoft.Json;

namespace Evtaren.Api.Models
{
    /// <summary>
    /// The property names are camel-cased on output, except IsLock, which is fixed to "islock" by
    /// JsonProperty.
    /// </summary>
    public class RoiImageViewModel
    {
        /// <summary>
        /// 图像唯一标识
        /// </summary>
        public string guid { get; set; }
        /// <summary>
        /// 图像检查编号
        /// </summary>
        public string Uid { get; set; }
        /// <summary>
        /// 图像路径 URL  为空的持续查看，不为空的保存获取
        /// </summary>
        public string Src { get; set; }
        /// <summary>
        /// 图像保存文件名
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 是否已被锁定
        /// </summary>
        [JsonProperty("islock")]
        public bool IsLock { get; set; }
        /// <summary>
        /// 诊断意见
        /// </summary>
        public string Diagnosis { get; set; }
        /// <summary>
        /// 机型
        /// </summary>
        public string MachineType { get; set; }
        /// <summary>
        /// 放大倍率
        /// </summary>
        public string Rate { get; set; }

        /// <summary>
        /// Nullable, so a missing value serializes as null rather than 0.
        /// </summary>
        public int? isupload { get; set; }
    }
}
