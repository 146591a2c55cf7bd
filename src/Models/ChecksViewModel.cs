using System;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;

namespace Evtaren.Api.Models
{
    /// <summary>
    /// 检查数据对象
    /// </summary>
    public class ChecksViewModel
    {
        /// <summary>
        /// 唯一编码，String(36)自动生成，更新时传值
        /// </summary>
        public string guid { get; set; }

        /// <summary>
        /// 检查编号，更新时必须传值
        /// </summary>
        public string checkid { get; set; }

        /// <summary>
        /// 检查部位
        /// </summary>
        [Required]
        public string checkpart { get; set; }

        /// <summary>
        /// 机型
        /// </summary>
        public string machinetype { get; set; }

        /// <summary>
        /// 倍率
        /// </summary>
        public string check_rate { get; set; }

        /// <summary>
        /// 诊断图像保存目录
        /// </summary>
        public string imagepath { get; set; }

        /// <summary>
        /// 诊断图像文件名
        /// </summary>
        [Required]
        public string imagename { get; set; }

        /// <summary>
        /// 诊断图像base64
        /// </summary>
        [Required]
        public string imagebase64 { get; set; }

        /// <summary>
        /// 指纹图像保存目录
        /// </summary>
        public string imagefingerprint { get; set; }

        /// <summary>
        /// 手指编号
        /// </summary>
        public int? imagefingerno { get; set; }

        /// <summary>
        /// 医生诊断意见
        /// </summary>
        public string doctor_diag { get; set; }

        /// <summary>
        /// 疾病类型
        /// </summary>
        public string diseasetype { get; set; }

        /// <summary>
        /// 是否存在病理切片
        /// </summary>
        public string havepathology { get; set; }

        /// <summary>
        /// 标注状态
        /// </summary>
        public int? ischecked { get; set; }

        /// <summary>
        /// 受检者编号
        /// </summary>
        public string customeno { get; set; }

        /// <summary>
        /// 创建人
        /// </summary>
        [Required]
        public string creator { get; set; }

        /// <summary>
        /// 创建人姓名
        /// </summary>
        [Required]
        public string creatorname { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime? createtime { get; set; }

        /// <summary>
        /// 最后修改人
        /// </summary>
        public string updator { get; set; }

        /// <summary>
        /// 最后修改时间
        /// </summary>
        public DateTime? updatetime { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string remarks { get; set; }

        /// <summary>
        /// 借用count_new
        /// </summary>
        public int count_new { get; set; }

        /// <summary>
        /// 借用count_ing
        /// </summary>
        public int count_ing { get; set; }

        /// <summary>
        /// 借用count_end
        /// </summary>
        public int count_end { get; set; }

        /// <summary>
        /// 借用的指纹权限
        /// </summary>
        public int? RoleLevel { get; set; }
        /// <summary>
        /// Has no summary and, unlike the other Required fields, no validation attribute.
        /// </summary>
        public string AccountID { get; set; }

        /// <summary>
        /// 借用的是否已传给云
        /// </summary>
        public int? isupload { get; set; }

        //分页
        public int? page { get; set; }
        /// <summary>
        /// Both paging values are nullable, so a request can leave paging out and the receiving
        /// code has to decide what a missing page or size means.
        /// </summary>
        public int? rows { get; set; }
        
        /// <summary>
        /// 去衣线
        /// </summary>
        public bool nodrawoutline { get; set; }
    }

}
