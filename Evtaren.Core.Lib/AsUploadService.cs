/*
 * Builds, stores and tracks the upload requests of a check. Type 1 or 2 reads the check and its
 * results and assembles a JSON document; type 2 also adds the diagnosis and each result's saved
 * content. That document is saved as a request with status N. Types 3 and 4 change the status of
 * the saved request, and type 5 reads back its status and trace. Every change appends a
 * timestamped line to the request's trace and to an in-memory list shared by all instances in the
 * process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evtaren.API.Entity.ViewModel;
using Evtaren.Dao.Entity;
using Evtaren.Dao.MySQL;
using Newtonsoft.Json.Linq;
using Software;

namespace Evtaren.Core.Lib
{
    /// <summary>
    /// 04/05 上传请求
    /// </summary>
    public class AsUploadService
    {
        /// <summary>
        /// Shared across all instances and threads, hence the lock around every access; it grows
        /// until ResetList clears it.
        /// </summary>
        private static readonly List<string> _uploadLog = new List<string>();

        public IChecksRepository ChecksRepository { get; set; }
        public IResultsRepository ResultsRepository { get; set; }
        public IUploadRepository UploadRepository { get; set; }

        /// <summary>
        /// type 1/2：生成并保存检查的 04/05 请求 JSON；3/4：请求状态改为 X/处理中；5：溯源
        /// </summary>
        public virtual object GetUploadData(UploadParamViewModel param)
        {
            var check = ChecksRepository.Get(param.Guid);
            if (check == null)
                return new OperationResult(OperationResultType.ValueNonExist, "检查不存在：" + param.Guid);
            // Read before building so that a re-created request keeps the trace of the earlier
            // one.
            var request = UploadRepository.Get(param.Guid);
            if (param.Type == 1 || param.Type == 2)
            {
                // Type 1 maps to doc type 04 and type 2 to 05. The same code is saved on the
                // request and starts its trace line.
                string doctype = param.Type == 1 ? "04" : "05";
                var results = ResultsRepository.GetByCheckGuid(param.Guid);
                var json = new JObject
                {
                    ["doctype"] = doctype,
                    ["family"] = param.Role.ToString("00"),
                    ["accountid"] = param.Accountid,
                    ["checkpart"] = param.Checkpart ?? check.checkpart,
                    ["nodrawoutline"] = param.Nodrawoutline,
                    ["check"] = JObject.FromObject(new { check.guid, check.checkid, check.checkpart, check.machinetype, check.check_rate, check.customeno, check.createtime }),
                    ["images"] = new JArray(results.Select(r => JObject.FromObject(new { r.resultid, r.resultno, r.imagetype, r.imagename, r.imagepath, r.imagefingerprint, r.imagefingerno })))
                };
                if (param.Type == 2)
                {
                    json["diagnosis"] = check.doctor_diag;
                    // Results with empty ContentJson are left out. Every remaining one must be
                    // valid JSON, since JObject.Parse throws otherwise.
                    json["results"] = new JArray(results.Where(r => !string.IsNullOrEmpty(r.ContentJson)).Select(r => JObject.Parse(r.ContentJson)));
                }
                UploadRepository.Save(new UploadRequest
                {
                    checkguid = param.Guid,
                    doctype = doctype,
                    role = param.Role,
                    accountid = param.Accountid,
                    requestjson = json.ToString(Newtonsoft.Json.Formatting.None),
                    status = "N",
                    trace = Trace(request?.trace, param, doctype + " created")
                });
                return json;
            }
            // Types 3 to 5 need a saved request, unlike types 1 and 2, which create one.
            if (request == null)
                return new OperationResult(OperationResultType.ValueNonExist, "上传请求不存在：" + param.Guid);
            switch (param.Type)
            {
                case 3:
                case 4:
                    // Type 3 sets status X and type 4 sets processing; the new status is also
                    // returned as the message.
                    request.status = param.Type == 3 ? "X" : "processing";
                    request.trace = Trace(request.trace, param, "status " + request.status);
                    UploadRepository.Save(request);
                    return new OperationResult(OperationResultType.Success, request.status);
                case 5:
                    return new OperationResult(OperationResultType.Success, request.status, request.trace);
                default:
                    return new OperationResult(OperationResultType.ParamError, "类型错误");
            }
        }

        /// <summary>
        /// 清空内存中的上传日志
        /// </summary>
        public virtual void ResetList()
        {
            lock (_uploadLog)
                _uploadLog.Clear();
        }

        /// <summary>
        /// Builds one trace line from the local time, the account id and the event, and adds it
        /// with the check Guid to the shared log. Returns the existing trace with the line appended
        /// after a newline, or the line alone when there was no trace.
        /// </summary>
        private static string Trace(string trace, UploadParamViewModel param, string what)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {param.Accountid} {what}";
            lock (_uploadLog)
                _uploadLog.Add(param.Guid + " " + line);
            return string.IsNullOrEmpty(trace) ? line : trace + "\n" + line;
        }
    }
}
