/*
 * Plain property bags for the data layer and the API: check records and their result rows, user
 * profiles, accounts, permissions, check parts, machine types, statistics rows, statistics
 * filters, operation logs and upload requests. None of them has behaviour; each exposes public
 * get/set properties, which Dapper can fill by matching result columns to property names. Nullable
 * types mark values that may come back absent. The classes span three namespaces, and
 * Evtaren.Dao.Entity is opened twice.
 */
using System;

namespace Evtaren.Dao.Entity
{
    /// <summary>
    /// 检查。查询时 serverguid 传账号、checkno 传角色等级、diseaseresult 传 "page,rows"；
    /// 列表返回时第一行的 serverguid 为 "新-处理中-已完成" 的数量（ischecked 0、1、2）。
    /// </summary>
    public class Checks
    {
        /// <summary>
        /// Flags and counters here take mixed forms: ischecked and isupload are int?, isactive is a
        /// bool, and nodrawoutline and datasource are plain ints. An unfilled row therefore reads
        /// isactive as false and those two ints as 0, not null.
        /// </summary>
        public string guid { get; set; }
        public string checkid { get; set; }
        public int? checkno { get; set; }
        public string checkpart { get; set; }
        public string imagepath { get; set; }
        public string imagename { get; set; }
        public int? ischecked { get; set; }
        public string doctorid { get; set; }
        public string doctorname { get; set; }
        public string machinetype { get; set; }
        public string check_rate { get; set; }
        public string creator { get; set; }
        public string creatorhos { get; set; }
        public DateTime? createtime { get; set; }
        public string updator { get; set; }
        public string updatorhos { get; set; }
        public DateTime? updatetime { get; set; }
        public bool isactive { get; set; }
        public int nodrawoutline { get; set; }
        public int datasource { get; set; }
        /// <summary>
        /// Example of the count form: "3-1-5" would mean 3 checks with ischecked 0, 1 with
        /// ischecked 1 and 5 with ischecked 2, so it must be split on '-' in that order.
        /// </summary>
        public string serverguid { get; set; }
        /// <summary>
        /// As a query value, "2,20" would carry page 2 and 20 rows in one string, which must be
        /// split on the comma.
        /// </summary>
        public string diseaseresult { get; set; }
        public string customeno { get; set; }
        public int? isupload { get; set; }
        public string doctor_diag { get; set; }
    }

    /// <summary>
    /// IsActive is nullable but IsLocked is not, so an unfilled IsLocked reads as false while
    /// IsActive stays null.
    /// </summary>
    public class UserInfo
    {
        public int draw { get; set; }
        public string Guid { get; set; }
        public string AccountID { get; set; }
        public string UserName { get; set; }
        public string Jurisdiction { get; set; }
        public int? JurisdictionLevel { get; set; }
        public string Gender { get; set; }
        public DateTime? Birthday { get; set; }
        public string HeadPath { get; set; }
        public string Professional { get; set; }
        public string Department { get; set; }
        public string Cell_Phone { get; set; }
        public int? Workload { get; set; }
        public DateTime? CheckTime { get; set; }
        public string GoodAt { get; set; }
        public string Detail { get; set; }
        public string Creator { get; set; }
        public DateTime? CreateTime { get; set; }
        public string Updator { get; set; }
        public DateTime? UpdateTime { get; set; }
        public string Remarks { get; set; }
        public bool? IsActive { get; set; }
        public string IDs { get; set; }
        public bool IsLocked { get; set; }
        public int? RoleLevel { get; set; }
    }

    /// <summary>
    /// Every flag and ErrorCount here is nullable, so a missing value stays null and must not be
    /// read as false or 0 without a check.
    /// </summary>
    public class Accounts
    {
        public string AccountID { get; set; }
        public string Guid { get; set; }
        public string Password { get; set; }
        public bool? IsActive { get; set; }
        public bool? IsLocked { get; set; }
        public bool? IsInitial { get; set; }
        public int? ErrorCount { get; set; }
        public string Updator { get; set; }
        public DateTime? UpdateTime { get; set; }
    }

    public class Permissions
    {
        public string PermissionName { get; set; }
        public int? Level { get; set; }
    }

    /// <summary>
    /// 检查部位，guid 形如 "前缀_器官"
    /// </summary>
    public class CheckParts
    {
        /// <summary>
        /// isactive and nodrawoutline are ints here, while Checks keeps isactive as a bool and
        /// UploadParamViewModel keeps Nodrawoutline as a bool, so values passed between them need
        /// converting.
        /// </summary>
        public string guid { get; set; }
        public string partname { get; set; }
        public string custome1 { get; set; }
        public int isactive { get; set; }
        public int nodrawoutline { get; set; }
    }

    public class MachineType
    {
        public string machinetype { get; set; }
        public string erasermask { get; set; }
    }

    /// <summary>
    /// Value1 to Value3 are not nullable, so a row without them shows 0 rather than null.
    /// </summary>
    public class Statistics
    {
        public string SearchStr1 { get; set; }
        public DateTime? SearchDT1 { get; set; }
        public string Key1 { get; set; }
        public string Key2 { get; set; }
        public int Value1 { get; set; }
        public int Value2 { get; set; }
        public int Value3 { get; set; }
    }

    /// <summary>
    /// 数据统计条件
    /// </summary>
    public class Census
    {
        /// <summary>
        /// Both time bounds are nullable and CheckPart is a string, so any of the three may be left
        /// null.
        /// </summary>
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string CheckPart { get; set; }
    }

    /// <summary>
    /// 操作日志
    /// </summary>
    public class OperationLog
    {
        public string UserName { get; set; }
        public string Controller { get; set; }
        public string Action { get; set; }
        public string Method { get; set; }
        public string Message { get; set; }
        public string Response { get; set; }
        public string Exception { get; set; }
        public string Level { get; set; }
        /// <summary>
        /// Unlike the other entities' times, CreateTime is not nullable, so an unset value is
        /// DateTime.MinValue.
        /// </summary>
        public DateTime CreateTime { get; set; }
    }
}

namespace Evtaren.API.Entity
{
    /// <summary>
    /// 结果行，imagetype 1 B超、2 彩超
    /// </summary>
    public class Results
    {
        /// <summary>
        /// Uses the same audit columns and int? ischecked/isupload forms as Checks; checkid and
        /// checkguid are both kept as strings.
        /// </summary>
        public string guid { get; set; }
        public string resultid { get; set; }
        public int? resultno { get; set; }
        public string checkid { get; set; }
        public string checkguid { get; set; }
        public int? imagetype { get; set; }
        public string imagepath { get; set; }
        public string imagename { get; set; }
        public string imagefingerprint { get; set; }
        public int? imagefingerno { get; set; }
        public string imagesourcepath { get; set; }
        public int? ischecked { get; set; }
        public int? isupload { get; set; }
        public string creator { get; set; }
        public string creatorhos { get; set; }
        public DateTime? createtime { get; set; }
        public string updator { get; set; }
        public string updatorhos { get; set; }
        public DateTime? updatetime { get; set; }
        public bool isactive { get; set; }
    }

    /// <summary>
    /// 结果行及其分析结果（ContentJson）
    /// </summary>
    public class MultiBaseModel : Results
    {
        /// <summary>
        /// Holds the JSON as raw text; nothing here parses or checks it.
        /// </summary>
        public string ContentJson { get; set; }
    }
}

namespace Evtaren.API.Entity.ViewModel
{
    /// <summary>
    /// Type and Role are plain ints and Nodrawoutline is a bool, so an unbound value reads as 0 or
    /// false.
    /// </summary>
    public class UploadParamViewModel
    {
        public string Accountid { get; set; }
        public string Checkpart { get; set; }
        public int Type { get; set; }
        public int Role { get; set; }
        public bool Nodrawoutline { get; set; }
        public string Guid { get; set; }
    }
}

namespace Evtaren.Dao.Entity
{
    /// <summary>
    /// 04/05 上传请求
    /// </summary>
    public class UploadRequest
    {
        /// <summary>
        /// requestjson, status and trace are kept as plain text; nothing here parses them.
        /// </summary>
        public string checkguid { get; set; }
        public string doctype { get; set; }
        public int role { get; set; }
        public string accountid { get; set; }
        public string requestjson { get; set; }
        public string status { get; set; }
        public string trace { get; set; }
    }
}
