using System.ComponentModel.DataAnnotations;

namespace Evtaren.Api.Models
{
    /// <summary>
    /// 获取病例绑定请求实体
    /// </summary>
    public class OnlyIdViewModel
    {
        /// <summary>
        /// 医学影像标识
        /// </summary>
        [Required(ErrorMessage = "valid_message16")]
        public string Uid { get; set; }
    }
}
