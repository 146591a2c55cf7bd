/*
 * Edit request with an Id and a Content string, both required; failed validation reports the keys
 * valid_message18 and valid_message19.
 */
using System.ComponentModel.DataAnnotations;

namespace Evtaren.Api.Models
{
    public class RoiModifyViewModel
    {
        /// <summary>
        /// 图像数据guid或检查编号
        /// </summary>
        [Required(ErrorMessage = "valid_message18")]
        public string Id { get; set; }
        /// <summary>
        /// 修改内容，格式为，1(病例检查编号)|2|3|.....
        /// </summary>
        [Required(ErrorMessage = "valid_message19")]
        public string Content { get; set; }
    }
}
