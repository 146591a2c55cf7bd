using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;

namespace Evtaren.Api.Models
{
    /// <summary>
    /// 用户操作时，创建更新实体类
    /// </summary>
    public class UserinfoPostViewModel
    {
        /// <summary>
        /// DataTable组件上的废弃参数
        /// <para>该属性为DataTable组件搜索占用，无实际意义。</para>
        /// </summary>
        public int draw { get; set; }

        /// <summary>
        /// 用户唯一ID标识
        /// </summary>
        public string Guid { get; set; }

        /// <summary>
        /// 登录账号
        /// </summary>
        [Required(ErrorMessage = "valid_message13")]
        [StringLength(12, ErrorMessage = "valid_message14", MinimumLength = 3)]
        [RegularExpression(@"^[A-Za-z0-9]+$", ErrorMessage = "valid_message14")]
        public string AccountID { get; set; }

        /// <summary>
        /// 姓名
        /// </summary>
        [Required(ErrorMessage = "valid_message2")]
        [StringLength(8, ErrorMessage = "valid_message1", MinimumLength = 2)]
        [RegularExpression(@"^[一-龥A-Za-z\s]+(·[一-龥A-Za-z]+)*$", ErrorMessage = "valid_message1")]
        public string UserName { get; set; }

        /// <summary>
        /// 权限id串
        /// </summary>
        [Required(ErrorMessage = "valid_message15")]
        public string Jurisdiction { get; set; }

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
        public DateTime? Birthday { get; set; }

        /// <summary>
        /// 头像地址
        /// </summary>
        public string HeadPath { get; set; }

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
        [RegularExpression(@"^1[3456789]\d{9}$", ErrorMessage = "valid_message5")]
        public string Cell_Phone { get; set; }

        /// <summary>
        /// 每月工作量
        /// </summary>
        public int? Workload { get; set; }

        /// <summary>
        /// 检查时间控制
        /// </summary>
        public DateTime? CheckTime { get; set; }

        /// <summary>
        /// 擅长
        /// </summary>
        public string GoodAt { get; set; }

        /// <summary>
        /// 简介
        /// </summary>
        public string Detail { get; set; }

        /// <summary>
        /// 创建者
        /// </summary>
        public string Creator { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime? CreateTime { get; set; }

        /// <summary>
        /// 最后一次更新者
        /// </summary>
        public string Updator { get; set; }

        /// <summary>
        /// 最后更新时间
        /// </summary>
        public DateTime? UpdateTime { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string Remarks { get; set; }

        /// <summary>
        /// 用户是否有效 和 "IsLocked" 结合用于筛选数据。
        /// </summary>
        public bool? IsActive { get; set; }

        /// <summary>
        /// 批量操作时，其他用户标识符，使用 “,” 拼接。
        /// </summary>
        public string IDs { get; set; }

        /// <summary>
        ///  用户是否被锁定和"IsActive"结合用于筛选数据。
        /// </summary>
        public bool IsLocked { get; set; }

        /// <summary>
        /// 原权限等级
        /// </summary>
        public int? RoleLevel { get; set; }

        /// <summary>
        /// Returns the whole object serialized to JSON, which is handy for logging. Newtonsoft's
        /// default settings apply here, not the Web API formatter's camel-case and date settings,
        /// so names keep their PascalCase and dates use Newtonsoft's default ISO format. Every
        /// property is included, including IDs, draw and the nested date fields. An object graph
        /// with a reference cycle would throw here, because the Ignore loop setting applies only to
        /// the formatter.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
