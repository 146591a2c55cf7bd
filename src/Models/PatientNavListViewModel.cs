using System.Collections.Generic;

namespace Evtaren.Api.Models
{
    /// <summary>
    /// 病例导航数据model
    /// </summary>
    public class PatientNavListViewModel
    {
        /// <summary>
        /// 本日新建病例数
        /// </summary>
        public int Today { get; set; }

        /// <summary>
        /// 本周新建病例数
        /// </summary>
        public int Week { get; set; }

        /// <summary>
        /// 病例总数
        /// </summary>
        public int Total { get; set; }

        /// <summary>
        /// 时间戳
        /// </summary>
        public long? Timestamp { get; set; }

        /// <summary>
        /// 病例列表
        /// </summary>
        public IEnumerable<Patient> Data { get; set; }

        /// <summary>
        /// A list row. Birth, Age and CheckTime are preformatted strings, so the global DateTime
        /// format setting does not apply to them.
        /// </summary>
        public class Patient
        {
            /// <summary>
            /// 是用户主键
            /// </summary>
            public string Uid { get; set; }
            /// <summary>
            /// 唯一 ID 编号
            /// </summary>
            public string Pid { get; set; }
            /// <summary>
            /// 病例姓名
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// 性别
            /// </summary>
            public string Gender { get; set; }
            /// <summary>
            /// 出生日期
            /// </summary>
            public string Birth { get; set; }
            /// <summary>
            /// 年龄
            /// </summary>
            public string Age { get; set; }
            /// <summary>
            /// 最新检查时间
            /// </summary>
            public string CheckTime { get; set; }
        }
    }
}
