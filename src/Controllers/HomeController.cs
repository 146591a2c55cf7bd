/*
 * Web API endpoints for the index page: version strings, hospital name, the maximum patient age,
 * and reading or setting the default check part. Settings come from configuration, and
 * setDrawSystem writes the "drawSystem" setting that GetCurDrawSystem reads to mark the default
 * part. Both version actions add a test edition label and replace it with a release label when the
 * decoded upload URI exists and does not contain "test".
 */
using Evtaren.Core.Lib;
using Evtaren.Logging;
using Software;
using Software.Encrypt;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Http;

namespace Evtaren.Api.Controllers
{
    /// <summary>
    /// 首页数据控制器，存放WEB端系统域名下index首页所需的所有数据接口
    /// </summary>
    public class HomeController : ApiController
    {
        #region 属性
        private log4net.ILog _log = Journal.Log;

        /// <summary>
        /// 检查部位
        /// </summary>
        public CheckPartsService cpService { get; set; }
        #endregion

        /// <summary>
        ///  //获取系统小版本号 
        /// </summary>
        /// <returns></returns>
        [Route("api/version"), Evtaren.Api.Attributes.Trace(Message = "获取程序集版本号"), AllowAnonymous]
        public string GetSystemVersion()
        {
            // Starts with the test label, which is kept unless the check below succeeds.
            string version = Context.GetProductVersion() + " - 测试版";
            try
            {
                // Any exception while reading or decoding the connection string is swallowed by
                // the empty catch, so the test label stays.
                string uri = DESEncrypt.UNCheckContString(ConfigExtend.ConnectionStrings("server_uri_upload"));
                if ( !string.IsNullOrEmpty(uri) && !uri.Contains("test") ) //测试路径
                {
                    version = version.Replace("测试版", "正式版");
                }
            }
            catch { }
            return version;
        }


        /// <summary>
        ///  //获取系统版本号 大版本号
        /// </summary>
        /// <returns></returns>
        [Route("api/versionb"), Evtaren.Api.Attributes.Trace(Message = "获取程序集大版本号"), AllowAnonymous]
        public string GetSystemVersionb()
        {
            string version = Context.GetProductVersion();
            if (!string.IsNullOrEmpty(version) & version.Split('.').Length > 2)
            {
                var parts = version.Split('.');
                version = parts[0] + "." + parts[1];
            }
            // The test label is added after the trimming, so the output looks like "2.3 - "
            // followed by the label.
            version += " - 测试版";
            try
            {
                // Same release check as GetSystemVersion.
                string uri = DESEncrypt.UNCheckContString(ConfigExtend.ConnectionStrings("server_uri_upload"));
                if (!string.IsNullOrEmpty(uri) && !uri.Contains("test")) //测试路径
                {
                    version = version.Replace("测试版", "正式版");
                }
            }
            catch { }
            return version;
        }

        /// <summary>
        ///  //获取医院名称
        /// </summary>
        /// <returns></returns>
        [Route("api/hosname"), Evtaren.Api.Attributes.Trace(Message = "获取医院名称"), AllowAnonymous]
        public string GetHospitalName()
        {
            return ConfigExtend.AppSetting("hosname");
        }

        /// <summary>
        ///  //获取患者年龄
        /// </summary>
        /// <returns></returns>
        [Route("api/s_maxage"), Evtaren.Api.Attributes.Trace(Message = "获取患者最大年龄"), AllowAnonymous]
        public string GetMaxAge()
        {
            // A missing or empty setting falls back to "14".
            string maxage = ConfigExtend.AppSetting("maxage");
            if (string.IsNullOrEmpty(maxage)) maxage = "14";
            // A value that is not an optional sign followed by digits, for example "abc", also
            // falls back to "14".
            if (!Regex.IsMatch(maxage, @"^[+-]?\d*$")) maxage = "14";
            return maxage;
        }

        /// <summary>
        ///  //获取系统推荐部位
        /// </summary>
        /// <returns></returns>
        [Route("api/getdrawSystem"), Evtaren.Api.Attributes.Trace(Message = "获取所有系统部位名称"), HttpGet, AllowAnonymous]
        public OperationResult GetCurDrawSystem()
        {
            // Maps every check part to a view model and flags the one whose name equals the
            // "drawSystem" setting.
            var datas = cpService.GetCheckParts();
            var defaultSystem = ConfigExtend.AppSetting("drawSystem");
            var cpRList = new System.Collections.Generic.List<Models.CheckPartsViewModel>();
            var rt = new OperationResult();
            datas.ForEach(item => {
                cpRList.Add(new Models.CheckPartsViewModel()
                {
                    guid = item.guid,
                    partname = item.partname.Trim(),
                    partname_en = item.custome1,
                    isDefault = item.partname == defaultSystem,
                    isActive = item.isactive != 0,
                    nodrawoutline = item.nodrawoutline == 1
                });
            });
            // The reply always reports success and carries the message "200", with the list in
            // Append.
            rt.Message = "200";
            rt.Append = cpRList;
            rt.ResultType = OperationResultType.Success;
            return rt;
        }

        /// <summary>
        ///  //设置系统推荐部位
        /// </summary>
        /// <returns></returns>
        [Route("api/setDrawSystem"), Evtaren.Api.Attributes.Trace(Message = "设置当前系统部位名称"), HttpPost]
        public object setDrawSystem(Models.CheckPartsRequestViewModel systemId)
        {
            var system = cpService.GetCheckParts();
            // Matches the part by guid; when several match, the first one's name is used.
            var checkpart = system.Where(item => item.guid == systemId.systemId);

            if (checkpart.Any())
            {
                string partname = checkpart.Select(x => x.partname).FirstOrDefault();
                // Stores the part's name, not its guid, which is what GetCurDrawSystem compares
                // against.
                Software.Utility.ConfigUtils.SetConfig("drawSystem", partname);
                return "设置成功";
            }
            return "系统部位设置失败";
        }

    }
}
