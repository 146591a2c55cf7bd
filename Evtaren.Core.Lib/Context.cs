/*
 * Gathers small pieces that the services share. These are the image root that stored relative
 * paths are joined to, the program version and a translation table read once from an embedded
 * resource. There is also a log model that turns into an operation-log row and a JSON converter
 * for dates. The root is fetched through ConfigExtend on every access instead of being kept in a
 * field.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Evtaren.Dao.Entity;
using Evtaren.Logging;
using Newtonsoft.Json;
using Software;

namespace Evtaren.Core.Lib
{
    public static class Context
    {
        /// <summary>
        /// 影像文件根目录（配置 filedirectory，以分隔符结尾）
        /// </summary>
        public static string FileDirectory
        {
            get
            {
                string directory = ConfigExtend.AppSetting("filedirectory") ?? string.Empty;
                // A value without a trailing slash or backslash gets the platform separator
                // appended. For example, "D:\img" becomes "D:\img\" on Windows, while "/data/" is
                // kept as it is.
                return directory.EndsWith("/") || directory.EndsWith("\\") ? directory : directory + Path.DirectorySeparatorChar;
            }
        }

        /// <summary>
        /// 程序版本号 a.b.c.d
        /// </summary>
        public static string GetProductVersion()
        {
            // The entry assembly can be null when the code is hosted without a managed entry
            // point, so the executing assembly is the fallback.
            return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();
        }
    }

    /// <summary>
    /// 国际化字典，取自 language.json
    /// </summary>
    public class Language
    {
        /// <summary>
        /// Created once, when the type is first used; the private constructor makes every lookup
        /// share this instance.
        /// </summary>
        public static Language Default { get; } = new Language();

        private Language()
        {
            // The resource name must match the embedded file's namespace path. If it is not found
            // the stream is null and the StreamReader constructor throws.
            using (var stream = typeof(Language).Assembly.GetManifestResourceStream("Evtaren.Core.Lib.language.json"))
            using (var reader = new StreamReader(stream))
                Dictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
        }

        public Dictionary<string, string> Dictionary { get; }

        /// <summary>
        /// A null or unknown key returns the key itself, so untranslated text shows its source
        /// string instead of failing.
        /// </summary>
        public string this[string key] => key != null && Dictionary.TryGetValue(key, out string value) ? value : key;
    }
}

namespace Evtaren.Core.Lib.Models
{
    public class TraceViewModel
    {
        public string Username { get; set; }
        public string Message { get; set; }
        public string Method { get; set; }
        public string Action { get; set; }
        public string Controller { get; set; }
        public System.Exception Exception { get; set; }
        public object Response { get; set; }

        /// <summary>
        /// A non-string response is serialized to JSON so any object fits the text column; strings
        /// and null pass through unchanged.
        /// </summary>
        public OperationLog ToOperation(Journal.Level level)
        {
            return new OperationLog
            {
                UserName = Username,
                Controller = Controller,
                Action = Action,
                Method = Method,
                Message = Message,
                Response = Response == null || Response is string ? (string)Response : JsonConvert.SerializeObject(Response),
                Exception = Exception?.ToString(),
                Level = level.ToString(),
                CreateTime = System.DateTime.Now
            };
        }

        public override string ToString()
        {
            return $"{Username}|{Method} {Controller}/{Action}|{Message}";
        }
    }
}

namespace Evtaren.Converter
{
    /// <summary>
    /// 日期 yyyy-MM-dd，空串读为 null
    /// </summary>
    public class ChinaDateConverter : JsonConverter
    {
        /// <summary>
        /// Handles both nullable and plain DateTime members.
        /// </summary>
        public override bool CanConvert(System.Type objectType)
        {
            return objectType == typeof(System.DateTime?) || objectType == typeof(System.DateTime);
        }

        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            // The reader may already have parsed a date token, which is returned as it is.
            if (reader.Value is System.DateTime date)
                return date;
            string text = reader.Value?.ToString();
            // Blank text reads as null; other text is parsed with the invariant culture, so the
            // machine's regional settings do not change the result.
            return string.IsNullOrWhiteSpace(text) ? (System.DateTime?)null : System.DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Only the date part is written; the time of day is dropped.
            if (value == null)
                writer.WriteNull();
            else
                writer.WriteValue(((System.DateTime)value).ToString("yyyy-MM-dd"));
        }
    }
}
