/*
 * Serves the results of one check part through the repository it is given. Queries that take a
 * filter default the filter's part to the server's own part. The analysis query then fills each
 * row's fields from its stored ContentJson.
 */
using System.Collections.Generic;
using Evtaren.API.Entity;
using Evtaren.Dao.Entity;
using Evtaren.Dao.MySQL;
using Newtonsoft.Json;
using Software;

namespace Evtaren.Core.Lib.Serve
{
    /// <summary>
    /// 一个检查部位的结果服务（各部位共用）
    /// </summary>
    public class MultiResultServer
    {
        private readonly string _cpid;
        private readonly IResultsRepository _repository;

        public MultiResultServer(string cpid, IResultsRepository repository)
        {
            _cpid = cpid;
            _repository = repository;
        }

        /// <summary>
        /// 检查的结果及其 ContentJson
        /// </summary>
        public OperationResult GetResults(string checkGuid)
        {
            // The list from the repository becomes the payload, and the result is Success whatever
            // that list holds.
            return new OperationResult(OperationResultType.Success, string.Empty, _repository.GetByCheckGuid(checkGuid));
        }

        public IEnumerable<MultiBaseModel> GetResultsByCheckGuid(string checkGuid)
        {
            return _repository.GetByCheckGuid(checkGuid);
        }

        /// <summary>
        /// 数据管理列表
        /// </summary>
        public List<CheckResults> GetCheckResultsByEntity(CheckResults filter)
        {
            // Passes true, the newest-first order.
            return _repository.GetCheckResults(Filter(filter), true);
        }

        /// <summary>
        /// 带分析字段的结果；orderByDesc 为 false 时按时间正序（报告界面）
        /// </summary>
        public List<CheckResults> GetResultsByEntity(CheckResults filter, bool orderByDesc)
        {
            var results = _repository.GetCheckResults(Filter(filter), orderByDesc);
            foreach (var result in results)
            {
                // Fields present in the JSON overwrite the row's own values, and JSON members with
                // no matching property are ignored instead of raising an error.
                if (!string.IsNullOrEmpty(result.ContentJson))
                    JsonConvert.PopulateObject(result.ContentJson, result, new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Ignore });
            }
            return results;
        }

        private CheckResults Filter(CheckResults filter)
        {
            // A null filter becomes an empty one. A part already set by the caller is kept;
            // otherwise the server's part is used. The caller's filter object is changed in place.
            filter = filter ?? new CheckResults();
            filter.CheckPart = filter.CheckPart ?? _cpid;
            return filter;
        }
    }
}
