using Evtaren.Converter;
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;

namespace Evtaren.Api.Models
{
    /// <summary>
    /// 新增病例数据 实体
    /// </summary>
    public class PatientPostViewModel
    {
        /// <summary>
        /// 患者姓名
        /// </summary>
        [Required(ErrorMessage = "valid_message2")]
        [StringLength(8, ErrorMessage = "valid_message1", MinimumLength = 2)]
        [RegularExpression(@"^[一-龥A-Za-z\s]+(·[一-龥A-Za-z]+)*$", ErrorMessage = "valid_message1")]
        public string Name { get; set; }

        /// <summary>
        /// 生日
        /// </summary>
        [Required(ErrorMessage = "valid_message4")]
        public DateTime? Birth { get; set; }

        /// <summary>
        /// 性别
        /// </summary>
        [Required(ErrorMessage = "valid_message3")]
        public string Gender { get; set; }

        /// <summary>
        /// 当病例存在时是否强制保存
        /// </summary>
        public bool Force { get; set; }
    }
}
