/*
 * Stores checks and their image results, reports statistics over checks, and keeps one upload
 * request per check. A check row in checks owns result rows in results through results.checkguid.
 * Creating a check inserts both together, deleting removes the results first, and saving a
 * diagnosis writes both the result's contentjson and the check's status. Every SELECT on checks or
 * results skips rows whose isactive is not 1. GetList and SaveDiagnosis reuse Checks fields for
 * other purposes: diseaseresult carries either the page request or the diagnosis JSON, and
 * serverguid carries either the caller's id or the status counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Evtaren.API.Entity;
using Evtaren.Dao.Entity;

namespace Evtaren.Dao.MySQL
{
    public interface IChecksRepository
    {
        Checks Get(string guid);
        List<Checks> GetByCheckId(string checkid);
        List<Checks> GetList(Checks filter, bool forOutline);
        void Insert(Checks check, MultiBaseModel result);
        int Update(string guid, string column, object value, string updator);
        int SaveDiagnosis(Checks check);
        int Examine(Checks check);
        void Delete(string guid);
    }

    public class ChecksRepository : MySqlRepositoryBase, IChecksRepository
    {
        public Checks Get(string guid)
        {
            return QueryFirst<Checks>("SELECT * FROM checks WHERE guid = @guid AND isactive = 1", new { guid });
        }

        public List<Checks> GetByCheckId(string checkid)
        {
            return Query<Checks>("SELECT * FROM checks WHERE checkid = @checkid AND isactive = 1 ORDER BY createtime", new { checkid });
        }

        /// <summary>
        /// 按所给条件筛选，最新在前并分页；第一行的 serverguid 为 ischecked 0、1、2 的数量 "新-处理中-已完成"
        /// </summary>
        public List<Checks> GetList(Checks filter, bool forOutline)
        {
            // Seeded with isactive = 1, so the WHERE is never empty and inactive checks are never
            // counted or listed.
            var where = new List<string> { "isactive = 1" };
            // Starts from the filter's own properties so that each @name in the conditions
            // resolves, then takes the paging values added below.
            var param = new DynamicParameters(filter);
            if (forOutline) where.Add("nodrawoutline = 0");
            if (!string.IsNullOrEmpty(filter.checkid)) where.Add("checkid = @checkid");
            if (!string.IsNullOrEmpty(filter.checkpart)) where.Add("checkpart = @checkpart");
            if (!string.IsNullOrEmpty(filter.imagename)) where.Add("imagename LIKE CONCAT('%', @imagename, '%')");
            if (!string.IsNullOrEmpty(filter.customeno)) where.Add("customeno = @customeno");
            // A NULL isupload counts as 0, so filtering for 0 also returns checks that were never
            // marked.
            if (filter.isupload.HasValue) where.Add("IFNULL(isupload, 0) = @isupload");
            // 医生及以下（等级大于 2）只看自己的检查
            if (!string.IsNullOrEmpty(filter.serverguid) && filter.checkno > 2) where.Add("creator = @serverguid");
            string condition = string.Join(" AND ", where);

            string paging = string.Empty;
            // diseaseresult carries the page request as "page,rows": "3,20" gives LIMIT 20 OFFSET
            // 40, and a page of 0 or less is treated as page 1.
            var pageRows = (filter.diseaseresult ?? string.Empty).Split(',');
            // Any other shape, such as a single number, non-numeric parts or rows of 0, leaves
            // paging empty and returns every matching check.
            if (pageRows.Length == 2 && int.TryParse(pageRows[0], out int page) && int.TryParse(pageRows[1], out int rows) && rows > 0)
            {
                paging = " LIMIT @rows OFFSET @offset";
                param.Add("rows", rows);
                param.Add("offset", Math.Max(page - 1, 0) * rows);
            }

            using (var connection = Open())
            {
                // The counts run before the ischecked condition is added and without LIMIT, so
                // they cover every status across all pages. A NULL ischecked counts as new, and
                // IFNULL turns the NULL SUM of an empty match into 0, giving "0-0-0".
                var counts = connection.ExecuteScalar<string>($@"SELECT CONCAT(IFNULL(SUM(IFNULL(ischecked, 0) = 0), 0), '-', IFNULL(SUM(ischecked = 1), 0), '-',
                    IFNULL(SUM(ischecked = 2), 0)) FROM checks WHERE {condition}", param);
                // Added after the counts so that filtering by status narrows the list but not the
                // totals.
                if (filter.ischecked.HasValue) condition += " AND IFNULL(ischecked, 0) = @ischecked";
                var list = connection.Query<Checks>($"SELECT * FROM checks WHERE {condition} ORDER BY createtime DESC, checkid DESC{paging}", param).ToList();
                // The counts travel back in the first row's serverguid; an empty result list
                // carries no counts.
                if (list.Count > 0)
                    list[0].serverguid = counts;
                return list;
            }
        }

        public void Insert(Checks check, MultiBaseModel result)
        {
            // The result is inserted with ResultsRepository.InsertSql, the same column list that
            // ResultsRepository.Insert uses; the check row is listed first.
            ExecuteInTransaction(
                (@"INSERT INTO checks (guid, checkid, checkno, checkpart, imagepath, imagename, ischecked, doctorid, doctorname, machinetype, check_rate,
                   creator, creatorhos, createtime, updator, updatorhos, updatetime, isactive, nodrawoutline, datasource, customeno, isupload)
                   VALUES (@guid, @checkid, @checkno, @checkpart, @imagepath, @imagename, @ischecked, @doctorid, @doctorname, @machinetype, @check_rate,
                   @creator, @creatorhos, @createtime, @updator, @updatorhos, @updatetime, @isactive, @nodrawoutline, @datasource, @customeno, @isupload)", check),
                (ResultsRepository.InsertSql, result));
        }

        /// <summary>
        /// 更新检查的机型或倍率
        /// </summary>
        public int Update(string guid, string column, object value, string updator)
        {
            // column goes into the SQL text rather than being bound, so it must be a column name
            // of checks. The value, updator and guid are parameters, and updatetime comes from the
            // database clock.
            return Execute($"UPDATE checks SET {column} = @value, updator = @updator, updatetime = NOW() WHERE guid = @guid", new { guid, value, updator });
        }

        public int SaveDiagnosis(Checks check)
        {
            using (var connection = Open())
            {
                // Here the check's diseaseresult is the diagnosis JSON. It is copied into
                // contentjson of the check's imagetype 1 results along with the same ischecked,
                // and the count returned is from the checks update only.
                connection.Execute("UPDATE results SET contentjson = @diseaseresult, ischecked = @ischecked, updatetime = NOW() WHERE checkguid = @guid AND imagetype = 1", check);
                return connection.Execute("UPDATE checks SET doctor_diag = @doctor_diag, ischecked = @ischecked, checkno = @checkno, updatetime = NOW() WHERE guid = @guid", check);
            }
        }

        public int Examine(Checks check)
        {
            // Status becomes 1 unless the check is already at 2, so examining never moves a
            // finished check back. The updator is taken from the check's creator field.
            return Execute("UPDATE checks SET customeno = @customeno, ischecked = IF(ischecked = 2, 2, 1), updator = @creator, updatetime = NOW() WHERE guid = @guid", check);
        }

        public void Delete(string guid)
        {
            // Results are removed before their check, and both are deleted outright rather than
            // marked inactive.
            ExecuteInTransaction(("DELETE FROM results WHERE checkguid = @guid", new { guid }), ("DELETE FROM checks WHERE guid = @guid", new { guid }));
        }
    }

    public interface IResultsRepository
    {
        List<MultiBaseModel> GetByCheckGuid(string checkGuid);
        List<MultiBaseModel> GetByFingerprint(string fingerprint, string checkpart);
        List<CheckResults> GetCheckResults(CheckResults filter, bool orderByDesc);
        void Insert(MultiBaseModel result);
        int SaveEraser(string checkGuid, string resultid, string sourcePath, string points, string updator);
        void DeleteDoppler(string checkGuid);
    }

    public class ResultsRepository : MySqlRepositoryBase, IResultsRepository
    {
        internal const string InsertSql = @"INSERT INTO results (guid, resultid, resultno, checkid, checkguid, imagetype, imagepath, imagename, imagefingerprint,
            imagefingerno, imagesourcepath, ischecked, isupload, creator, creatorhos, createtime, updator, updatorhos, updatetime, isactive, contentjson)
            VALUES (@guid, @resultid, @resultno, @checkid, @checkguid, @imagetype, @imagepath, @imagename, @imagefingerprint,
            @imagefingerno, @imagesourcepath, @ischecked, @isupload, @creator, @creatorhos, @createtime, @updator, @updatorhos, @updatetime, @isactive, @ContentJson)";

        public List<MultiBaseModel> GetByCheckGuid(string checkGuid)
        {
            return Query<MultiBaseModel>("SELECT * FROM results WHERE checkguid = @checkGuid AND isactive = 1 ORDER BY resultno", new { checkGuid });
        }

        public List<MultiBaseModel> GetByFingerprint(string fingerprint, string checkpart)
        {
            // Finds results with the same image fingerprint, limited to active checks of the given
            // part, oldest first.
            return Query<MultiBaseModel>(@"SELECT r.* FROM results r JOIN checks c ON c.guid = r.checkguid
                WHERE r.imagefingerprint = @fingerprint AND c.checkpart = @checkpart AND r.isactive = 1 AND c.isactive = 1 ORDER BY r.createtime", new { fingerprint, checkpart });
        }

        /// <summary>
        /// 结果及其检查，按部位和所给条件筛选
        /// </summary>
        public List<CheckResults> GetCheckResults(CheckResults filter, bool orderByDesc)
        {
            // CheckPart is always required: a null CheckPart compares as NULL, which matches no
            // rows.
            var where = new List<string> { "r.isactive = 1", "c.isactive = 1", "c.checkpart = @CheckPart" };
            if (!string.IsNullOrEmpty(filter.CheckID)) where.Add("c.checkid = @CheckID");
            if (!string.IsNullOrEmpty(filter.CheckGuid)) where.Add("c.guid = @CheckGuid");
            if (!string.IsNullOrEmpty(filter.DoctorID)) where.Add("c.doctorid = @DoctorID");
            if (filter.ImageType.HasValue) where.Add("r.imagetype = @ImageType");
            // A NULL check status matches an IsChecked filter of 0.
            if (filter.IsChecked.HasValue) where.Add("IFNULL(c.ischecked, 0) = @IsChecked");
            string order = orderByDesc ? "DESC" : "ASC";
            // Columns are aliased to CheckResults property names so the rows map directly.
            // resultid breaks ties between results with the same createtime, sorted in the same
            // direction.
            return Query<CheckResults>($@"SELECT c.checkpart AS CheckPart, c.guid AS CheckGuid, c.checkid AS CheckID, r.resultid AS ResultID, c.doctorid AS DoctorID,
                c.doctorname AS DoctorName, r.imagetype AS ImageType, r.imagename AS ImageName, r.imagepath AS ImagePath, r.imagefingerno AS ImageFingerNo,
                c.nodrawoutline AS NoDrawOutline, c.ischecked AS IsChecked, c.doctor_diag AS Doctor_Diag, r.createtime AS CreateTime, r.contentjson AS ContentJson
                FROM results r JOIN checks c ON c.guid = r.checkguid WHERE {string.Join(" AND ", where)}
                ORDER BY r.createtime {order}, r.resultid {order}", filter);
        }

        public void Insert(MultiBaseModel result)
        {
            Execute(InsertSql, result);
        }

        public int SaveEraser(string checkGuid, string resultid, string sourcePath, string points, string updator)
        {
            // AND binds tighter than OR. With a resultid given, only that result changes; with a
            // null resultid, the check's result with resultno 1 changes instead.
            return Execute(@"UPDATE results SET imagesourcepath = @sourcePath, eraserpoints = @points, updator = @updator, updatetime = NOW()
                WHERE checkguid = @checkGuid AND (resultid = @resultid OR @resultid IS NULL AND resultno = 1)", new { checkGuid, resultid, sourcePath, points, updator });
        }

        public void DeleteDoppler(string checkGuid)
        {
            // Only imagetype 2 results are removed; the check and its other results stay.
            Execute("DELETE FROM results WHERE checkguid = @checkGuid AND imagetype = 2", new { checkGuid });
        }
    }

    public interface IStatisticsRepository
    {
        List<Statistics> GetWorkLoad(DateTime? since);
        List<Statistics> GetCensus(Census census);
    }

    public class StatisticsRepository : MySqlRepositoryBase, IStatisticsRepository
    {
        /// <summary>
        /// 每位医生：Key1 姓名，Key2 账号，Value1 图像数，Value2 已诊断，Value3 已上传
        /// </summary>
        public List<Statistics> GetWorkLoad(DateTime? since)
        {
            // MAX yields one name per doctorid even if rows disagree. The boolean SUMs are cast to
            // SIGNED because MySQL returns SUM as DECIMAL, and a null since counts checks from all
            // time.
            return Query<Statistics>(@"SELECT MAX(doctorname) AS Key1, doctorid AS Key2, COUNT(*) AS Value1,
                CAST(SUM(ischecked = 2) AS SIGNED) AS Value2, CAST(SUM(IFNULL(isupload, 0) = 1) AS SIGNED) AS Value3
                FROM checks WHERE isactive = 1 AND (@since IS NULL OR createtime >= @since) GROUP BY doctorid ORDER BY doctorid", new { since });
        }

        /// <summary>
        /// 时间段内每个部位、每种诊断的数量：Key1 部位，Key2 诊断，Value1 数量
        /// </summary>
        public List<Statistics> GetCensus(Census census)
        {
            // createtime < EndTime plus one day makes an EndTime at midnight include that whole
            // day. A null time, or a null or empty CheckPart, drops that condition, and a missing
            // diagnosis is grouped as an empty string.
            return Query<Statistics>(@"SELECT checkpart AS Key1, IFNULL(doctor_diag, '') AS Key2, COUNT(*) AS Value1 FROM checks
                WHERE isactive = 1 AND (@StartTime IS NULL OR createtime >= @StartTime) AND (@EndTime IS NULL OR createtime < DATE_ADD(@EndTime, INTERVAL 1 DAY))
                AND (@CheckPart IS NULL OR @CheckPart = '' OR checkpart = @CheckPart) GROUP BY checkpart, IFNULL(doctor_diag, '') ORDER BY checkpart, Key2", census);
        }
    }

    public interface IUploadRepository
    {
        UploadRequest Get(string checkGuid);
        void Save(UploadRequest request);
    }

    public class UploadRepository : MySqlRepositoryBase, IUploadRepository
    {
        public UploadRequest Get(string checkGuid)
        {
            return QueryFirst<UploadRequest>("SELECT * FROM uploadrequest WHERE checkguid = @checkGuid", new { checkGuid });
        }

        public void Save(UploadRequest request)
        {
            // This upsert relies on checkguid being a unique key, so each check keeps one request
            // that every save overwrites, with updatetime refreshed.
            Execute(@"INSERT INTO uploadrequest (checkguid, doctype, role, accountid, requestjson, status, trace, updatetime)
                VALUES (@checkguid, @doctype, @role, @accountid, @requestjson, @status, @trace, NOW())
                ON DUPLICATE KEY UPDATE doctype = @doctype, role = @role, accountid = @accountid, requestjson = @requestjson, status = @status, trace = @trace, updatetime = NOW()", request);
        }
    }
}
