using Evtaren.Converter;
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;

namespace Evtaren.Api.Models
{
    /// <summary>
    /// 用户对象
    /// </summary>
    public class UserinfoViewModel
    {
        /// <summary>
        /// 用户唯一ID标识
        /// </summary>
        [Required]
        public string Guid { get; set; }

        /// <summary>
        /// 登录账号
        /// </summary>
        public string AccountID { get; set; }

        /// <summary>
        /// 昵称
        /// </summary>
        [Required]
        public string Username { get; set; }

        /// <summary>
        /// 权限等级
        /// </summary>
        public int? JurisdictionLevel { get; set; }

        /// <summary>
        /// 性别
        /// </summary>
        public string Gender { get; set; }

        /// <summary>
        /// 生日
        /// </summary>
        [DataType(DataType.Date)]
        [JsonConverter(typeof(ChinaDateConverter))]
        public DateTime? Birth { get; set; }

        /// <summary>
        /// 职称
        /// </summary>
        public string Professional { get; set; }

        /// <summary>
        /// 所在科室
        /// </summary>
        public string Department { get; set; }

        /// <summary>
        /// 手机号码
        /// </summary>
        public string Cellphone { get; set; }

        /// <summary>
        /// 当前登录密码
        /// </summary>
        [DataType(DataType.Password)]
        public string Password { get; set; }

        /// <summary>
        /// 确认密码
        /// </summary>
        [DataType(DataType.Password)]
        public string Confirmpass { get; set; }
    }
}
