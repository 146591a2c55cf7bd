using Evtaren.Converter;
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;

namespace Evtaren.Api.Models
{
    /// <summary>
    /// 病例数据对象
    /// </summary>
    public class PatientViewModel
    {
        /// <summary>
        /// 患者ID
        /// </summary>
        public string Pid { get; set; }

        /// <summary>
        /// 患者姓名
        /// </summary>
        [Required(ErrorMessage = "valid_message2")]
        [StringLength(8, ErrorMessage = "valid_message1", MinimumLength = 2)]
        [RegularExpression(@"^[一-龥A-Za-z\s]+(·[一-龥A-Za-z]+)*$", ErrorMessage = "valid_message1")]
        public string Name { get; set; }

        /// <summary>
        /// 性别
        /// </summary>
        [Required(ErrorMessage = "valid_message3")]
        public string Gender { get; set; }

        /// <summary>
        /// 生日
        /// </summary>
        [Required(ErrorMessage = "valid_message4")]
        [DataType(DataType.Date)]
        [JsonConverter(typeof(ChinaDateConverter))]
        public DateTime? Birth { get; set; }

        /// <summary>
        /// 联系电话
        /// </summary>
        [RegularExpression(@"^1[3456789]\d{9}$", ErrorMessage = "valid_message5")]
        public string Phone { get; set; }

        /// <summary>
        /// 患者编号
        /// </summary>
        [StringLength(20, ErrorMessage = "valid_message6")]
        [RegularExpression(@"^[A-Za-z0-9]+$", ErrorMessage = "valid_message7")]
        public string Bianhao { get; set; }

        /// <summary>
        /// 病历号
        /// </summary>
        [StringLength(20, ErrorMessage = "valid_message8")]
        [RegularExpression(@"^[A-Za-z0-9]+$", ErrorMessage = "valid_message9")]
        public string Bingli { get; set; }

        /// <summary>
        /// 籍贯
        /// </summary>
        public string Jiguan { get; set; }

        /// <summary>
        /// 居住地址
        /// </summary>
        public string Juzhudi { get; set; }

        /// <summary>
        /// 社保卡号
        /// </summary>
        [StringLength(18, ErrorMessage = "valid_message10")]
        [RegularExpression(@"^[A-Za-z0-9]+$", ErrorMessage = "valid_message11")]
        public string Shebao { get; set; }

        /// <summary>
        /// 身份证号
        /// </summary>
        [RegularExpression(@"^\d{17}[\dX]|\d{15}$", ErrorMessage = "valid_message12")]
        public string Shenfenzheng { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Remark { get; set; }

        /// <summary>
        /// 修改病例时，是否修改了关键参与计算的数据
        /// </summary>
        public bool IsChangeKey { get; set; } = false;
    }
}
