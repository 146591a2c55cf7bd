/*
 * Web API endpoints for ultrasound check records and their result images: listing, querying,
 * exporting, inserting, saving diagnoses and deleting. Queries go through a result server that
 * mpFactory creates for the request's check part, while storage and updates go to dataService. The
 * two insert actions store the image first and only then write the database records. Both list
 * actions send their records through GetCommonData, which resolves image files on disk and copies
 * status counts onto every row. The controller never assigns its service properties itself, so
 * they must be set before any action runs.
 */
using Evtaren.API.Entity;
using Evtaren.API.Entity.ViewModel;
using Evtaren.Api.Models;
using Evtaren.Core.Lib;
using Evtaren.Core.Lib.Serve;
using Evtaren.Dao.Entity;
using Evtaren.Logging;
using Newtonsoft.Json;
using Software;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Results;
using System.IO;
using Evtaren.Api.Modules;
using Evtaren.Api.Attributes;

namespace Evtaren.Api.Controllers
{
    /// <summary>
    /// 数据控制器，存放WEB端系统域名下的所有数据接口
    /// </summary>
    public class DataController : ApiController
    {
        #region 属性
        /// <summary>
        /// 病人、病人影像服务
        /// </summary>
        public DataService dataService { get; set; }

        /// <summary>
        /// 导出影像服务
        /// </summary>
        public ExportImgService exportImgSvc { get; set; }

        /// <summary>
        /// Supplies the machine type and check rate for newly inserted checks.
        /// </summary>
        public RoiService RoiSrv { get; set; }

        /// <summary>
        /// Creates a result server for a given check part, and converts diagnosis JSON into a
        /// result object for that part.
        /// </summary>
        public multiPartsFactoryService mpFactory { get; set; }

        /// <summary>
        /// Serves the upload data requests behind api/data/getuploaddata.
        /// </summary>
        public AsUploadService asUploadService { get; set; }

        #endregion

        #region 首页

        /// <summary>
        /// 国际化
        /// </summary>
        /// <returns></returns>
        [Route("api/data/lang"), Trace(Message = "获取所有字典！")]
        public Dictionary<string, string> GetLanguages()
        {
            // Returns the dictionary of the shared default Language instance, which also supplies
            // the export file name prefix in GetCheckResultsExportData.
            return Language.Default.Dictionary;
        }

        /// <summary>
        /// 获取上传04/05文档的处理信息
        /// </summary>
        /// <param name="accountid">用户账号ID</param>
        /// <param name="checkpart">检查部位</param>
        /// <param name="type">操作类型：根据guid获取对应的请求信息, 1:获取4文档请求Json串，2:获取5文档请求Json串, 3:修改请求状态为X, 4:修改请求状态为处理中, 5:溯源</param>
        /// <param name="role">角色：获取00的 0， 获取04的 4， 获取06的 6</param>
        /// <param name="nodrawoutline">是否描边标识</param>
        /// <returns></returns>
        [Route("api/data/getuploaddata")]
        [HttpGet]
        public object GetUploadData(string accountid, string checkpart, int type, int role, bool nodrawoutline, string guid)
        {
            // Packs the query string values into one UploadParamViewModel; the type and role codes
            // are passed through unchanged to the upload service.
            return asUploadService.GetUploadData(new UploadParamViewModel() { Accountid = accountid, Checkpart = checkpart, Type = type, Role = role, Nodrawoutline = nodrawoutline, Guid = guid });
        }

        #endregion

        #region 数据管理数据处理



        /// <summary>
        /// 查询符合条件的结果集合
        /// </summary>
        /// <param name="checkResults"></param>
        /// <returns></returns>
        [Route("api/checkresults"), HttpPost]
        public object GetDataManageData(CheckResults checkResults)
        {
            // The result server is selected by CheckPart, so a query is answered only by the
            // server for that part.
            var datas = mpFactory.CreateResultServer(checkResults.CheckPart).GetCheckResultsByEntity(checkResults);
            // draw is echoed back and both record counts are the size of the returned set, so the
            // reply reports no separate filtered total. The field names follow the DataTables
            // server-side response shape.
            return new { draw = checkResults.draw, recordsTotal = datas.Count, recordsFiltered = datas.Count, data = datas };
        }

        /// <summary>
        /// 获取报告导出
        /// </summary>
        /// <param name="checkResults"></param>
        /// <returns></returns>
        [Route("api/resultsbit"), HttpPost]
        public object GetCheckResultsExportData(CheckResults checkResults)
        {
            // Uses the same query as the comparison view, with the second argument true.
            var datas = mpFactory.CreateResultServer(checkResults.CheckPart).GetResultsByEntity(checkResults, true);
            // Only the directory is created here; no file is written, and the caller receives the
            // suggested path and the Excel content separately.
            if (!Directory.Exists(checkResults.FilePath)) Directory.CreateDirectory(checkResults.FilePath);
            // The suggested file name is FilePath joined with the localized prefix, a
            // fourteen-digit local timestamp from the "yyyyMMddHHmmss" format and ".xlsx". The
            // Excel bytes come back as a Base64 string in bits.
            return new
            {
                path = Path.Combine(checkResults.FilePath, Language.Default["myresults_export"] + DateTime.Now.ToString("yyyyMMddHHmmss") + ".xlsx"),
                bits = ExportExcelUtil.ExportResultsBase64(datas, checkResults.TimeExtend)
            };
        }
        #endregion

        #region 图像管理数据处理

        /// <summary>
        /// 导出图像
        /// </summary>
        /// <param name="checkResults"></param>
        /// <returns></returns>
        [Route("api/exportimg"), Trace(Message = "导出图片"), HttpPost]
        public object ExportImages(CheckResults checkResults)
        {
            // Collects the matching results first, then hands both the request and the results to
            // the export service.
            var datas = mpFactory.CreateResultServer(checkResults.CheckPart).GetResultsByEntity(checkResults, true);
            return exportImgSvc.ExportImg(checkResults, datas);
        }

        /// <summary>
        /// 查询符合条件的结果集合-报告界面
        /// </summary>
        /// <param name="checkResults"></param>
        /// <returns></returns>
        [Route("api/checkresultasc"), Trace(Message = "返回报告界面所需数据"), HttpPost]
        public object GetCheckResultsASC(CheckResults checkResults)
        {
            // The report view passes false as the second argument, while the comparison view,
            // export and image export pass true.
            return mpFactory.CreateResultServer(checkResults.CheckPart).GetResultsByEntity(checkResults, false);
        }

        /// <summary>
        /// 查询符合条件的结果集合-对比界面
        /// </summary>
        /// <param name="checkResults"></param>
        /// <returns></returns>
        [Route("api/checkresult"), Trace(Message = "返回对比界面所需数据"), HttpPost]
        public object GetCheckResults(CheckResults checkResults)
        {
            return mpFactory.CreateResultServer(checkResults.CheckPart).GetResultsByEntity(checkResults, true);
        }
        #endregion

        #region 左侧列表数据处理
        /// <summary>
        /// 新增一张影像数据
        /// </summary>
        /// <param name="cModel">影像相关信息</param>
        /// <returns></returns>
        [Route("api/check/insert"), Trace(Message = "插入检测记录和新图"), HttpPost]
        public OperationResult InsertChecksAndImg(ChecksViewModel cModel)
        {
            // A new OperationResult is the reply when validation fails; later it is replaced by
            // the service result or marked with an error type.
            var rt = new OperationResult();
            // Validation runs before anything is stored, so invalid input leaves neither a file
            // nor a database row behind.
            if (!ModelState.IsValid)
            {
                rt.ResultType = OperationResultType.ParamError;
                return rt;
            }
            try
            {
                //保存影像入库
                var guid = dataService.SaveNewChecksImg(cModel.imagename, cModel.imagebase64);
                // The stored-image call returns an array read by position: element 0 becomes the
                // check guid, element 1 the checkid and element 2 the image path. An empty first
                // element means the image was not stored, and the request ends with ValueNonExist.
                if (!string.IsNullOrEmpty(guid[0]))
                {
                    // Writes the check together with its first result. On the check, checkno 0,
                    // ischecked 0 and datasource 0 are fixed. The result gets resultno 1 and
                    // imagetype 1, which InsertColorImg contrasts with 2 for color images. Both
                    // records use the stored path as imagepath and as imagesourcepath, and the
                    // host is the "device" setting followed by the "hosname" setting. A true
                    // nodrawoutline is stored as 1 and false as 0.
                    rt = dataService.SaveResultsEntity(new Checks()
                    {
                        guid = guid[0],
                        checkid = guid[1],
                        checkno = 0,
                        checkpart = cModel.checkpart,
                        imagepath = guid[2],
                        imagename = cModel.imagename,
                        ischecked = 0,
                        doctorid = cModel.creator,
                        doctorname = cModel.creatorname,
                        machinetype = RoiSrv.GetTempMachineType(),
                        check_rate = RoiSrv.GetTempRate(),
                        creator = cModel.creator,
                        creatorhos = ConfigExtend.AppSetting("device") + ConfigExtend.AppSetting("hosname"),
                        createtime = DateTime.Now,
                        updator = cModel.creator,
                        updatorhos = ConfigExtend.AppSetting("device") + ConfigExtend.AppSetting("hosname"),
                        updatetime = DateTime.Now,
                        isactive = true,
                        nodrawoutline = cModel.nodrawoutline ? 1 : 0,
                        datasource = 0
                    }, new API.Entity.MultiBaseModel()
                    {
                        resultno = 1,
                        checkid = guid[1],
                        checkguid = guid[0],
                        imagetype = 1,
                        imagepath = guid[2],
                        imagename = cModel.imagename,
                        imagefingerprint = cModel.imagefingerprint,
                        imagefingerno = cModel.imagefingerno,
                        imagesourcepath = guid[2],

                        ischecked = 0,
                        isupload = 0,
                        creator = cModel.creator,
                        creatorhos = ConfigExtend.AppSetting("device") + ConfigExtend.AppSetting("hosname"),
                        createtime = DateTime.Now,
                        updator = cModel.creator,
                        updatorhos = ConfigExtend.AppSetting("device") + ConfigExtend.AppSetting("hosname"),
                        updatetime = DateTime.Now,
                        isactive = true
                    }, cModel.checkpart);
                }
                else rt.ResultType = OperationResultType.ValueNonExist;
            }
            catch (Exception ex)
            {
                // Any exception from storing or saving is turned into an ErrorException result
                // that carries the message and is returned normally instead of being thrown.
                rt.ResultType = OperationResultType.ErrorException;
                rt.Message = ex.Message;
            }
            return rt;
        }

        /// <summary>
        /// 彩超图新增
        /// </summary>
        /// <param name="cModel">影像相关信息</param>
        /// <returns></returns>
        [Route("api/check/insertc"), Trace(Message = "插入彩超图"), HttpPost]
        public OperationResult InsertColorImg(ChecksViewModel cModel)
        {
            // This action has no try block, so exceptions from the services reach the Web API
            // pipeline.
            var rt = new OperationResult();
            if (!ModelState.IsValid)
            {
                rt.ResultType = OperationResultType.ParamError;
                return rt;
            }

            //保存影像入库
            var path = dataService.SaveNewColorImg(cModel.guid, cModel.imagename, cModel.imagebase64);
            // An empty path means the color image was not stored, and the reply is ValueNonExist.
            if (!string.IsNullOrEmpty(path))
            {
                // The first existing result of the check is used as a template, so the color
                // result inherits its other fields such as checkid and checkguid.
                var bm = mpFactory.CreateResultServer(cModel.checkpart).GetResultsByCheckGuid(cModel.guid).FirstOrDefault();
                // Without an existing result there is nothing to copy, so the action stops. The
                // image file stored just above stays where it is.
                if (bm == null)
                {
                    rt.ResultType = OperationResultType.ValueNonExist;
                    return rt;
                }
                // guid and resultid are cleared so the copy carries no identity of the source
                // result.
                bm.guid = null;
                bm.resultid = null;
                // resultno 2 and imagetype 2 mark the color image, while InsertChecksAndImg uses 1
                // for both.
                bm.resultno = 2;
                bm.imagetype = 2;
                bm.imagepath = path;
                bm.imagename = cModel.imagename;
                bm.imagefingerprint = cModel.imagefingerprint;
                bm.imagefingerno = cModel.imagefingerno;
                bm.imagesourcepath = path;
                // The copy starts as not uploaded, whatever the state of its template.
                bm.isupload = 0;
                bm.creator = cModel.creator;
                bm.createtime = DateTime.Now;
                bm.updator = cModel.creator;
                bm.updatetime = DateTime.Now;
                bm.isactive = true;
                bm.creatorhos = ConfigExtend.AppSetting("device")+ ConfigExtend.AppSetting("hosname");
                bm.updatorhos = ConfigExtend.AppSetting("device")+ ConfigExtend.AppSetting("hosname");

                // The check part decides where the color result is saved.
                rt = dataService.SaveNewColorResultsEntity(bm, cModel.checkpart);
                if (rt.Success)
                {
                    // After a successful save, Append is replaced with the Append of a fresh
                    // GetResults call for the check, so the client receives the check's updated
                    // results.
                    rt.Append = mpFactory.CreateResultServer(cModel.checkpart).GetResults(cModel.guid).Append;
                }
            }
            else rt.ResultType = OperationResultType.ValueNonExist;

            return rt;
        }



        /// <summary>
        /// 加载 检测记录和图片数据
        /// </summary>
        /// <returns></returns>
        [Route("api/check/listforoutline"), HttpPost]
        public List<ChecksViewModel> GetCheckImgListForOutLine(ChecksViewModel cModel)
        {
            // Paging is packed into diseaseresult as "page,rows"; page 2 with 20 rows gives
            // "2,20". If either value is missing, the field is null.
            string diseaseresult = ((cModel.page != null && cModel.rows != null) ? $"{cModel.page},{cModel.rows}" : null);
            // A Checks entity carries the filter: serverguid holds the account ID and checkno
            // holds the role level.
            var checks = dataService.GetByCheckEntityForOutLine(new Checks()
            {
                checkid = cModel.checkid,
                checkpart = cModel.checkpart,
                imagename = cModel.imagename,
                ischecked = cModel.ischecked,
                isupload = cModel.isupload,
                serverguid = cModel.AccountID,
                checkno = cModel.RoleLevel,
                diseaseresult = diseaseresult
            });
            return GetCommonData(checks);
        }
        /// <summary>
        /// 加载 检测记录和图片数据
        /// </summary>
        /// <returns></returns>
        [Route("api/check/list"), HttpPost]
        public List<ChecksViewModel> GetCheckImgList(ChecksViewModel cModel)
        {
            // Same paging encoding as GetCheckImgListForOutLine.
            string diseaseresult = ((cModel.page != null && cModel.rows != null) ? $"{cModel.page},{cModel.rows}" : null);
            // Differs from the outline list only by also filtering on customeno and by calling
            // GetCheckImgList.
            var checks = dataService.GetCheckImgList(new Checks()
            {
                checkid = cModel.checkid,
                checkpart = cModel.checkpart,
                imagename = cModel.imagename,
                ischecked = cModel.ischecked,
                isupload = cModel.isupload,
                customeno = cModel.customeno,
                serverguid = cModel.AccountID,
                checkno = cModel.RoleLevel,
                diseaseresult = diseaseresult
            });
            return GetCommonData(checks);
        }

        /// <summary>
        /// 获取共同的遍历数据
        /// </summary>
        /// <param name="checks"></param>
        /// <returns></returns>
        private List<ChecksViewModel> GetCommonData(List<Checks> checks)
        {
            // All three counts stay 0 when the list is empty.
            var count_new = 0;
            var count_ing = 0;
            var count_end = 0;
            if (checks.Count > 0)
            {
                // The first record's serverguid is read as three hyphen-separated counts; "3-5-7"
                // gives 3 new, 5 in progress and 7 finished. Those counts are then copied onto
                // every returned row.
                var countStatus = checks[0].serverguid.Split('-');
                if (countStatus.Length != 0)
                {
                    count_new = Convert.ToInt32(countStatus[0]);
                    count_ing = Convert.ToInt32(countStatus[1]);
                    count_end = Convert.ToInt32(countStatus[2]);
                }
            }
            //加载图片
            var result = new List<ChecksViewModel>();
            checks.ForEach(x =>
            {
                // Builds an absolute path by prefixing Context.FileDirectory and turning forward
                // slashes into backslashes; "img/a/1.png" becomes FileDirectory followed by
                // "img\a\1.png".
                var str = Context.FileDirectory + x.imagepath.Replace('/', '\\');
                // "_source" goes in before the last dot, so "...\1.png" becomes
                // "...\1_source.png".
                var sourcestr = str.Insert(str.LastIndexOf('.'), "_source"); //原始图
                // Uses the source file when it exists on disk, otherwise keeps the plain image
                // path.
                str = File.Exists(sourcestr) ? sourcestr : str;
                // Only the listed fields reach the client; the others from the record are left
                // out.
                result.Add(new ChecksViewModel()
                {
                    checkid = x.checkid,
                    checkpart = x.checkpart,
                    machinetype = x.machinetype,
                    check_rate = x.check_rate,
                    imagepath = str,
                    imagename = x.imagename,
                    customeno = x.customeno,
                    ischecked = x.ischecked,
                    creator = x.creator,
                    createtime = x.createtime,
                    updator = x.updator,
                    updatetime = x.updatetime,
                    count_new = count_new,
                    count_ing = count_ing,
                    count_end = count_end,
                    isupload = x.isupload,
                    guid = x.guid
                });
            });

            return result;
        }

        #endregion

        #region 右侧影像数据保存

        /// <summary>
        /// 保存诊断意见
        /// </summary>
        /// <param name="rModelObj"></param>
        /// <returns></returns>
        [Route("api/check/dia/save"), Trace(Message = "诊断意见等信息的保存"), HttpPost]
        public OperationResult SaveDiagnosisData(MultiSysBaseModel rModelObj)
        {
            var rt = new OperationResult();
            // The part ID (cpid) selects how ContentJson is converted into a result object.
            var rObj = mpFactory.ChangeResultObj(rModelObj.cpid, rModelObj.ContentJson);
            // A result without a checkid is rejected before any lookup or write.
            if (string.IsNullOrEmpty(rObj.checkid))
            {
                rt.ResultType = OperationResultType.ParamError;
                return rt;
            }
            // The check is looked up by the request's guid; if none is found the reply is
            // ValueNonExist.
            var ck = dataService.GetCheck(rModelObj.guid);
            if (ck != null)
            {
                // Merges the result object into the check using the role level, with a fixed final
                // argument of 2, and SaveDiagnosis then stores it for the part.
                ck = dataService.GetDiagnosisData(ck, rObj, rModelObj.rlevel, 2);
                rt = dataService.SaveDiagnosis(ck, rModelObj.cpid);
            }
            else rt.ResultType = OperationResultType.ValueNonExist;

            return rt;
        }

        /// <summary>
        /// 保存病人影像信息
        /// </summary>
        /// <param name="checkImg">病人影像信息</param>
        /// <returns></returns>
        [Route("api/CheckImg/save"), Trace(Message = "保存脱敏结果"), HttpPost]
        public OperationResult RefreshCheckImgInfo(checkImgViewModel checkImg)
        {
            string point = null;
            // The list is compared by its JSON text with a list holding one default
            // EraserPiontsViewModel. If the two are equal, which is a single empty entry, point
            // stays null and no eraser points are passed on. Any other list is sent as its JSON.
            if (JsonConvert.SerializeObject(checkImg.list) != JsonConvert.SerializeObject(new List<EraserPiontsViewModel> { new EraserPiontsViewModel() }))
            {
                point = JsonConvert.SerializeObject(checkImg.list);
            }
            return dataService.UpdateNewChecksImg(checkImg.guid, checkImg.resultid, checkImg.imagepath,
                checkImg.imagebase64, checkImg.userid, checkImg.checkpart, point);
        }
        #endregion

        /// <summary>
        /// 删除多张影像
        /// </summary>
        /// <param name="cModel">影像信息</param>
        /// <returns></returns>
        [Route("api/check/delete"), Trace(Message = "删除图片"), HttpPost]
        public object GetDeleteImages(ChecksViewModel cModel)
        {
            // Only checkid, checkpart and guid are copied, so the delete depends on these three
            // alone.
            return dataService.DeleteChecksAndResult(new Checks() { checkid = cModel.checkid, checkpart = cModel.checkpart, guid = cModel.guid });
        }

        /// <summary>
        /// 信息录入后确认审核
        /// </summary>
        /// <param name="cModel"></param>
        /// <returns></returns>
        [Route("api/check/examine"), Trace(Message = "审核记录"), HttpPost]
        public object CheckExamine(ChecksViewModel cModel)
        {
            // The review request carries only checkid, customeno, creator and guid.
            return dataService.CheckExamineEcext(new Checks() { checkid = cModel.checkid, customeno = cModel.customeno, creator = cModel.creator, guid = cModel.guid });
        }

        #region 对比界面
        /// <summary>
        /// 删除一张彩超图
        /// </summary>
        /// <param name="cModel"></param>
        /// <returns></returns>
        [Route("api/roi/color/delete"), Trace(Message = "删除彩超图片"), HttpPost]
        public object GetDeleteColorImages(ChecksViewModel cModel)
        {
            // A color image is identified by guid, checkid and checkpart.
            return dataService.DeleteColorImage(new Checks() { guid = cModel.guid, checkid = cModel.checkid, checkpart = cModel.checkpart });
        }
        #endregion

        /// <summary>
        /// 获取重复的图像回显
        /// </summary>
        /// <param name="cModel"></param>
        /// <returns></returns> 
        [Route("api/results/repeat"), Trace(Message = "获取图像重复的结果results"), HttpPost]
        public List<API.Entity.MultiBaseModel> GetRepeatResultList(ChecksViewModel cModel)
        {
            // rt is passed by reference to the fingerprint query, and its value is not read
            // afterwards.
            var rt = -1;
            var list = dataService.GetResultsByImageFingerPrint(cModel.imagefingerprint, cModel.checkpart, ref rt);
            // A null or empty result becomes an empty list, so the caller always gets a list and
            // never null.
            if (list == null || list.Count() <= 0) return new List<API.Entity.MultiBaseModel>();
            else return list.ToList();
        }

    }
}
