/*
 * Creates result servers bound to a check part, turns client result JSON into result objects, and
 * copies result images into an export folder tree. The folder of each exported image is built from
 * a timestamp, the doctor, the check part and the diagnosis. It is created on demand below the
 * folder named in the request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Evtaren.API.Entity;
using Evtaren.Core.Lib.Serve;
using Evtaren.Dao.Entity;
using Evtaren.Dao.MySQL;
using Newtonsoft.Json;
using Software;

namespace Evtaren.Core.Lib
{
    /// <summary>
    /// 检查部位结果服务工厂
    /// </summary>
    public class multiPartsFactoryService
    {
        public IResultsRepository ResultsRepository { get; set; }

        public virtual MultiResultServer CreateResultServer(string cpid)
        {
            // Each call returns a new server bound to the given part and to this factory's
            // repository.
            return new MultiResultServer(cpid, ResultsRepository);
        }

        /// <summary>
        /// 客户端的结果 JSON 转为结果对象，原文保存在 ContentJson
        /// </summary>
        public virtual MultiBaseModel ChangeResultObj(string cpid, string contentJson)
        {
            // Empty input is read as an empty object, so a result with default values comes back
            // while ContentJson keeps the text as given.
            var result = JsonConvert.DeserializeObject<MultiBaseModel>(string.IsNullOrEmpty(contentJson) ? "{}" : contentJson);
            result.ContentJson = contentJson;
            return result;
        }
    }

    /// <summary>
    /// 导出影像
    /// </summary>
    public class ExportImgService
    {
        /// <summary>
        /// 把每个结果的影像复制到导出目录下 Excel 超链接所指的文件夹
        /// </summary>
        public virtual OperationResult ExportImg(CheckResults request, List<CheckResults> results)
        {
            int copied = 0;
            foreach (var item in results)
            {
                string source = Context.FileDirectory + item.ImagePath;
                // Results with no path or a missing file are skipped without error and are not
                // counted.
                if (string.IsNullOrEmpty(item.ImagePath) || !File.Exists(source))
                    continue;
                string folder = Path.Combine(request.FilePath, GetImageFolder(request.TimeExtend, item));
                Directory.CreateDirectory(folder);
                // A file of the same name in the target folder is overwritten. The stored image
                // name is used when present, otherwise the source file name.
                File.Copy(source, Path.Combine(folder, item.ImageName ?? Path.GetFileName(source)), true);
                copied++;
            }
            // The message is the number of files copied.
            return new OperationResult(OperationResultType.Success, copied.ToString());
        }

        /// <summary>
        /// 导出文件夹：export_img_时间戳/医生_账号/部位/诊断_英文_结果编号
        /// </summary>
        public static string GetImageFolder(string timeExtend, CheckResults item)
        {
            // The last four digits of the current timestamp are replaced by the hour and minute
            // from timeExtend. These are the last two characters of the text before its first dash
            // and of the text after it. For example, "08-30" turns a timestamp ending in 1542 into
            // one ending in 0830.
            string ImageNo = DateTime.Now.ToString("yyyyMMddHHmmss");
            //此处将时间戳的后4位换为开始时间的后4位
            string[] BeginTimeArr = timeExtend.Split('-');
            string BeginHourStr = BeginTimeArr[0].Substring(BeginTimeArr[0].Length - 2, 2);
            string BeginMinStr = BeginHourStr+BeginTimeArr[1].Substring(BeginTimeArr[1].Length - 2, 2);
            ImageNo = ImageNo.Substring(0, ImageNo.Length - 4)+BeginMinStr;
            //检查医生名称
            string docName = item.DoctorName + "_" + item.DoctorID;
            //检查部位
            string partType = item.CheckPart;
            //检查结果类型
            string resultType = (item.DiseaseType ?? string.Empty) + "_" + ((item.DiseaseType ?? string.Empty) == ("良性") ? "Benign" : (item.DiseaseType) == ("恶性") ? "Malignant" : "") + "_" + item.ResultID;
            //图片路径
            return Path.Combine("export_img_" + ImageNo, docName, partType, resultType);
        }
    }
}
