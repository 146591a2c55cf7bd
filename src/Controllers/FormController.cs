/*
 * Web API endpoints for home page status checks and for serving stored images. The database update
 * and analysis actions return whatever their services report, and the image action turns a Base64
 * string from the ROI service into a binary HTTP response.
 */
using Evtaren.API.Entity.ViewModel;
using Evtaren.Core.Lib;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;

namespace Evtaren.Api.Controllers
{
    /// <summary>
    /// 前端view数据控制器，存放WEB端系统域名下view所需的所有数据方法
    /// </summary>
    public class FormController : ApiController
    {
        #region 属性
        /// <summary>
        /// 更新数据库
        /// </summary>
        public UpdateDBService updateDBSvi { get; set; }

        /// <summary>
        /// 分析服务
        /// </summary>
        public SegService segSvi { get; set; }

        /// <summary>
        /// 共用方法服务
        /// </summary>
        public RoiService roiSrv { get; set; }
        #endregion

        #region 首页

        /// <summary>
        /// 是否需要更新数据库结构
        /// </summary>
        /// <returns></returns>
        [Route("api/needupdbf"), Evtaren.Api.Attributes.Trace(Message = "是否需要更新数据库结构"), HttpGet]
        public object NeedUpDbFirst()
        {
            return updateDBSvi.NeedUpdateDBFirst();
        }

        /// <summary>
        /// 是否需要更新数据库结构
        /// </summary>
        /// <returns></returns>
        [Route("api/needupdb"), Evtaren.Api.Attributes.Trace(Message = "是否需要更新数据库结构"), HttpGet]
        public object NeedUpDb()
        {
            return updateDBSvi.NeedUpdateDB;
        }

        /// <summary>
        /// 是否启动线程更新数据库
        /// </summary>
        /// <returns></returns>
        [Route("api/threadupdb"), Evtaren.Api.Attributes.Trace(Message = "是否启动线程更新数据库"), HttpGet]
        public object IsThreadUp()
        {
            return updateDBSvi.ThreadExcut();
        }

        /// <summary>
        /// 分析服务加载或退出
        /// </summary>
        /// <returns></returns>
        [Route("api/analyload"), Evtaren.Api.Attributes.Trace(Message = "是否启动分析算法"), HttpGet]
        public object IsAnalyLoad()
        {
            // Whatever SimulationInvoke returns is sent to the client unchanged.
            return segSvi.SimulationInvoke();
        }

        #endregion
        #region 图片展示
        /// <summary>
        /// 获取图片
        /// </summary>
        /// <param name="path">图片路径</param>
        /// <returns>文件流</returns>
        [AllowAnonymous]
        [HttpGet, Route("api/img")]
        public HttpResponseMessage GetImageWithRelative(string path)
        {
            HttpResponseMessage httpResponseMessage = new HttpResponseMessage();

            // An empty string means the image was not found, and the response is a bare 404 with
            // no body.
            string b64 = roiSrv.GetImageWithRelativePath(path);
            if (string.IsNullOrEmpty(b64))
            {
                httpResponseMessage.StatusCode = HttpStatusCode.NotFound;
                return httpResponseMessage;
            }

            // The Base64 text is decoded into bytes that a memory stream serves as the response
            // body.
            byte[] data = System.Convert.FromBase64String(b64);
            System.IO.MemoryStream stream = new System.IO.MemoryStream(data);
            httpResponseMessage.StatusCode = HttpStatusCode.OK;
            httpResponseMessage.Content = new StreamContent(stream);

            string pc = string.Empty;

            //图片格式：jpg等
            path = path.ToLowerInvariant(); //扩展名不区分大小写
            // The content type follows the extension; an unknown one such as ".tif" falls back to
            // image/png.
            if (path.EndsWith(".jpe") || path.EndsWith(".jpeg") || path.EndsWith(".jpg"))
                pc = "image/jpeg";
            else if (path.EndsWith(".png") || path.EndsWith(".pnz"))
                pc = "image/png";
            else if (path.EndsWith(".gif"))
                pc = "image/gif";
            else if (path.EndsWith(".bmp") || path.EndsWith(".dib"))
                pc = "image/bmp";
            else
                pc = "image/png";

            httpResponseMessage.Content.Headers.ContentType = new MediaTypeHeaderValue(pc);

            return httpResponseMessage;
        }



        #endregion
    }
}
