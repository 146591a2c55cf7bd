/*
 * Shared helpers spread over several namespaces: an operation result with a Success test,
 * configuration reading and writing, login status codes, MD5 hashing, DES string encryption and
 * the application's log4net logger. Config reads go through ConfigExtend.AppSetting, which prefers
 * values kept in memory by ConfigUtils.SetConfig over the loaded appSettings, so a setting written
 * at run time is seen at once in this process. DESEncrypt.UNCheckContString lets a config value be
 * stored either encrypted or plain.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using log4net;

namespace Software
{
    /// <summary>
    /// 操作结果
    /// </summary>
    public class OperationResult
    {
        public OperationResult() { }

        public OperationResult(OperationResultType resultType, string message)
        {
            ResultType = resultType;
            Message = message;
        }

        public OperationResult(OperationResultType resultType, string message, object append)
            : this(resultType, message)
        {
            Append = append;
        }

        public OperationResultType ResultType { get; set; }
        public string Message { get; set; }
        public object Append { get; set; }
        /// <summary>
        /// Normal counts as success alongside Success; every other type, including QueryNull, is a
        /// failure.
        /// </summary>
        public bool Success => ResultType == OperationResultType.Success || ResultType == OperationResultType.Normal;
    }

    public enum OperationResultType
    {
        Normal,
        Success,
        QueryNull,
        Error,
        ErrorException,
        ParamError,
        ValueNonExist,
        ServerException
    }

    /// <summary>
    /// 配置读取
    /// </summary>
    public static class ConfigExtend
    {
        // values written by ConfigUtils.SetConfig; Mono's RefreshSection does not reload appSettings
        private static readonly ConcurrentDictionary<string, string> _written = new ConcurrentDictionary<string, string>();

        public static string AppSetting(string key)
        {
            // A value written in this process always wins. Otherwise the read falls back to
            // appSettings, which returns null for an unknown key.
            return _written.TryGetValue(key, out string value) ? value : ConfigurationManager.AppSettings[key];
        }

        internal static void Written(string key, string value)
        {
            // Indexer assignment adds or replaces, so repeated writes of a key keep the latest
            // value.
            _written[key] = value;
        }

        public static string ConnectionStrings(string name)
        {
            // The ?. turns an unknown connection name into a null string instead of an exception.
            return ConfigurationManager.ConnectionStrings[name]?.ConnectionString;
        }
    }
}

namespace Software.Utility
{
    public static class ConfigUtils
    {
        /// <summary>
        /// 写入运行程序的配置文件，并立即生效
        /// </summary>
        public static void SetConfig(string key, string value)
        {
            // Opens the config file of the running executable, not a per-user file.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (config.AppSettings.Settings[key] == null)
                config.AppSettings.Settings.Add(key, value);
            else
                config.AppSettings.Settings[key].Value = value;
            // Saves only modified entries; if saving throws, the steps below do not run and the
            // in-memory value is not recorded.
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
            ConfigExtend.Written(key, value);
        }
    }
}

namespace Software.Auth
{
    public enum RoleType
    {
        /// <summary>
        /// StaffLogin, with value 1, is the only role defined.
        /// </summary>
        StaffLogin = 1
    }

    /// <summary>
    /// 登录返回码：1 正常，2 无此账号，"3+n" 密码错误（剩余n次），4 异常，5 需完善资料，6 锁定，7 无效
    /// </summary>
    public static class LoginInitiationStatus
    {
        /// <summary>
        /// Of the codes listed above, only 1 and 5 have named constants.
        /// </summary>
        public const int Normal = 1;
        public const int CompleteProfile = 5;
    }
}

namespace Software.Encrypt
{
    public static class CryptCore
    {
        /// <summary>
        /// 小写十六进制 MD5（与 MySQL 的 MD5() 相同）
        /// </summary>
        public static string MD5(string value)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var sb = new StringBuilder();
                // A null input hashes as the empty string. Text is encoded as UTF-8 and each byte
                // becomes two lowercase hex digits, giving 32 characters.
                foreach (var b in md5.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty)))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }

    public static class DESEncrypt
    {
        /// <summary>
        /// Encrypt and Decrypt use these same eight bytes as both key and IV; DES requires exactly
        /// eight key bytes.
        /// </summary>
        private static readonly byte[] _key = Encoding.ASCII.GetBytes("EvtKey08");

        public static string Encrypt(string text)
        {
            using (var des = DES.Create())
            using (var output = new MemoryStream())
            {
                // The CryptoStream is disposed before output.ToArray, which flushes the final
                // padded block; reading output inside this using block would miss that block.
                using (var crypto = new CryptoStream(output, des.CreateEncryptor(_key, _key), CryptoStreamMode.Write))
                {
                    // text must not be null, because Encoding.GetBytes throws on null.
                    var bytes = Encoding.UTF8.GetBytes(text);
                    crypto.Write(bytes, 0, bytes.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        public static string Decrypt(string text)
        {
            using (var des = DES.Create())
            {
                var bytes = Convert.FromBase64String(text);
                // TransformFinalBlock decrypts in one call and strips the padding. Input that is
                // not Base64, or is not valid ciphertext for this key, throws.
                return Encoding.UTF8.GetString(des.CreateDecryptor(_key, _key).TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        /// <summary>
        /// 配置值可能加密保存：能解密则返回明文，否则原样返回
        /// </summary>
        public static string UNCheckContString(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            // Any failure, whether bad Base64 or bad padding, returns the value unchanged, so
            // plain values pass through.
            try
            {
                return Decrypt(value);
            }
            catch (Exception)
            {
                return value;
            }
        }
    }
}

namespace Evtaren.Logging
{
    public static class Journal
    {
        /// <summary>
        /// One shared logger named Evtaren for the whole application.
        /// </summary>
        public static readonly ILog Log = LogManager.GetLogger("Evtaren");

        public enum Level
        {
            /// <summary>
            /// Operation is the only level defined.
            /// </summary>
            Operation
        }
    }
}
