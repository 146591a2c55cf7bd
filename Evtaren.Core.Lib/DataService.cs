/*
 * Stores and manages checks, their result records and the image files behind them. New images are
 * decoded from base64 and written under the configured root in one folder per day. The relative
 * path that WriteImage returns is what the records keep, and the file helpers later join it back
 * onto the root. Deletions read a check's results before removing the rows, so the image files can
 * still be found and removed afterwards. A static counter shared by all instances gives distinct
 * suffixes to check numbers made in the same second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Evtaren.API.Entity;
using Evtaren.Dao.Entity;
using Evtaren.Dao.MySQL;
using Evtaren.Logging;
using Newtonsoft.Json.Linq;
using Software;

namespace Evtaren.Core.Lib
{
    /// <summary>
    /// 检查、影像与诊断
    /// </summary>
    public class DataService
    {
        /// <summary>
        /// Incremented atomically; only its value modulo 10000 is used.
        /// </summary>
        private static int _sequence;

        public IChecksRepository ChecksRepository { get; set; }
        public IResultsRepository ResultsRepository { get; set; }

        /// <summary>
        /// 保存新影像：返回 {新 guid, 新检查编号, 相对路径}，写不了时第一项为空
        /// </summary>
        public virtual string[] SaveNewChecksImg(string imagename, string imagebase64)
        {
            string guid = Guid.NewGuid().ToString();
            // Fourteen digits of local time are followed by four sequence digits. For example, the
            // 12th call gives the suffix 0012, and after 9999 the suffix wraps to 0000.
            string checkid = DateTime.Now.ToString("yyyyMMddHHmmss") + (Interlocked.Increment(ref _sequence) % 10000).ToString("0000");
            string path = WriteImage(guid, imagename, imagebase64);
            // When writing fails, all three entries are empty, so callers test the first item
            // instead of catching an exception.
            return path == null ? new[] { string.Empty, string.Empty, string.Empty } : new[] { guid, checkid, path };
        }

        public virtual OperationResult SaveResultsEntity(Checks check, MultiBaseModel result, string checkpart)
        {
            result.guid = Guid.NewGuid().ToString();
            // The result id joins the check number and the result number, e.g. check "C1" with
            // result number 3 gives "C1_3".
            result.resultid = check.checkid + "_" + result.resultno;
            // The check and this result are passed to the repository in one call.
            ChecksRepository.Insert(check, result);
            return new OperationResult(OperationResultType.Success, string.Empty, new { check.guid, check.checkid, check.imagepath });
        }

        /// <summary>
        /// 保存彩超图，返回相对路径；检查不存在为 null
        /// </summary>
        public virtual string SaveNewColorImg(string checkGuid, string imagename, string imagebase64)
        {
            // The file is named with a fresh Guid unrelated to the check's own, and a failed write
            // returns null just as a missing check does.
            return ChecksRepository.Get(checkGuid) == null ? null : WriteImage(Guid.NewGuid().ToString(), imagename, imagebase64);
        }

        public virtual OperationResult SaveNewColorResultsEntity(MultiBaseModel result, string checkpart)
        {
            result.guid = Guid.NewGuid().ToString();
            // Colour results add the first eight characters of their own Guid, so several results
            // with the same check and result number get distinct ids, e.g. "C1_3_1a2b3c4d".
            result.resultid = result.checkid + "_" + result.resultno + "_" + result.guid.Substring(0, 8);
            ResultsRepository.Insert(result);
            return new OperationResult(OperationResultType.Success, string.Empty);
        }

        public virtual List<Checks> GetCheckImgList(Checks filter)
        {
            return ChecksRepository.GetList(filter, false);
        }

        /// <summary>
        /// 待描边（nodrawoutline 为 0）的检查
        /// </summary>
        public virtual List<Checks> GetByCheckEntityForOutLine(Checks filter)
        {
            // True selects the list still waiting to be outlined; GetCheckImgList passes false.
            return ChecksRepository.GetList(filter, true);
        }

        public virtual Checks GetCheck(string guid)
        {
            return ChecksRepository.Get(guid);
        }

        /// <summary>
        /// 把诊断并入检查：诊断意见、状态、等级，要保存的结果（ContentJson）放在 diseaseresult
        /// </summary>
        public virtual Checks GetDiagnosisData(Checks check, MultiBaseModel result, int rlevel, int status)
        {
            // ContentJson must be a JSON object, and a missing doctor_diag keeps the check's
            // current diagnosis. The check is changed in place and nothing is stored until
            // SaveDiagnosis.
            check.doctor_diag = (string)JObject.Parse(result.ContentJson)["doctor_diag"] ?? check.doctor_diag;
            check.ischecked = status;
            // The level is kept in the checkno field.
            check.checkno = rlevel;
            check.diseaseresult = result.ContentJson;
            return check;
        }

        public virtual OperationResult SaveDiagnosis(Checks check, string cpid)
        {
            ChecksRepository.SaveDiagnosis(check);
            return new OperationResult(OperationResultType.Success, string.Empty);
        }

        /// <summary>
        /// 脱敏图替换原图，最初的原图保存为 "名称_source.扩展名"，擦除区域保存在结果上
        /// </summary>
        public virtual OperationResult UpdateNewChecksImg(string guid, string resultid, string imagepath, string imagebase64, string userid, string checkpart, string points)
        {
            if (string.IsNullOrEmpty(imagepath) || ChecksRepository.Get(guid) == null)
                return new OperationResult(OperationResultType.ValueNonExist, string.Empty);
            string file = Context.FileDirectory + imagepath;
            // The suffix goes in before the last dot, e.g. "day/ab.png" gives "day/ab_source.png".
            string sourcePath = imagepath.Insert(imagepath.LastIndexOf('.'), "_source");
            string source = Context.FileDirectory + sourcePath;
            // The copy is made only once, so later replacements never overwrite the first
            // original.
            if (!File.Exists(source))
                File.Copy(file, source);
            // The new image then overwrites the working file under the original path.
            File.WriteAllBytes(file, Convert.FromBase64String(imagebase64));
            ResultsRepository.SaveEraser(guid, resultid, sourcePath, points, userid);
            return new OperationResult(OperationResultType.Success, string.Empty, sourcePath);
        }

        /// <summary>
        /// 删除检查及其结果和文件
        /// </summary>
        public virtual OperationResult DeleteChecksAndResult(Checks filter)
        {
            // A given Guid selects one check; without one, every check with that check number is
            // deleted. A Guid that matches nothing gives a null entry, which the next line
            // removes.
            var checks = string.IsNullOrEmpty(filter.guid) ? ChecksRepository.GetByCheckId(filter.checkid) : new List<Checks> { ChecksRepository.Get(filter.guid) };
            checks = checks.Where(c => c != null).ToList();
            foreach (var check in checks)
            {
                // Results are read before the delete so their file paths are still known.
                var results = ResultsRepository.GetByCheckGuid(check.guid);
                ChecksRepository.Delete(check.guid);
                DeleteFiles(results);
            }
            // The message is the number of checks removed.
            return new OperationResult(checks.Count > 0 ? OperationResultType.Success : OperationResultType.ValueNonExist, checks.Count.ToString());
        }

        /// <summary>
        /// 删除检查的彩超图
        /// </summary>
        public virtual OperationResult DeleteColorImage(Checks check)
        {
            // Rows of image type 2 are captured before DeleteDoppler runs, so their files can be
            // removed after the rows are gone.
            var results = ResultsRepository.GetByCheckGuid(check.guid).Where(r => r.imagetype == 2).ToList();
            ResultsRepository.DeleteDoppler(check.guid);
            DeleteFiles(results);
            // Success is judged by the number of type-2 results found, not by what DeleteDoppler
            // reports.
            return new OperationResult(results.Count > 0 ? OperationResultType.Success : OperationResultType.ValueNonExist, results.Count.ToString());
        }

        /// <summary>
        /// 录入受检者编号并标记已审核
        /// </summary>
        public virtual OperationResult CheckExamineEcext(Checks check)
        {
            return ChecksRepository.Examine(check) > 0
                ? new OperationResult(OperationResultType.Success, string.Empty)
                : new OperationResult(OperationResultType.ValueNonExist, string.Empty);
        }

        public virtual IEnumerable<MultiBaseModel> GetResultsByImageFingerPrint(string imagefingerprint, string checkpart, ref int rt)
        {
            var results = ResultsRepository.GetByFingerprint(imagefingerprint, checkpart);
            // The count is also passed back through rt, so callers have it without enumerating.
            rt = results.Count;
            return results;
        }

        private static string WriteImage(string guid, string imagename, string imagebase64)
        {
            try
            {
                string extension = Path.GetExtension(imagename ?? string.Empty);
                // The file goes into a folder named by today's date as yyyyMMdd and is named by
                // the Guid, keeping the source extension or using .png when there is none. For
                // example, "scan.jpg" with Guid g gives "yyyyMMdd/g.jpg".
                string path = DateTime.Now.ToString("yyyyMMdd") + "/" + guid + (string.IsNullOrEmpty(extension) ? ".png" : extension);
                string file = Context.FileDirectory + path;
                // Creates the day folder when needed; an existing folder is left as it is.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, Convert.FromBase64String(imagebase64));
                return path;
            }
            catch (Exception ex)
            {
                // Any failure, invalid base64 included, is logged and reported as null instead of
                // being thrown.
                Journal.Log.Error("DataService.WriteImage", ex);
                return null;
            }
        }

        private static void DeleteFiles(IEnumerable<MultiBaseModel> results)
        {
            // Both the working image and its saved original are removed. Empty paths are skipped,
            // and a path shared by several results is deleted once.
            foreach (var path in results.SelectMany(r => new[] { r.imagepath, r.imagesourcepath }).Where(p => !string.IsNullOrEmpty(p)).Distinct())
                File.Delete(Context.FileDirectory + path);
        }
    }
}
