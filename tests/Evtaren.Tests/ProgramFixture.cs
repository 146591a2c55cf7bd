using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Dapper;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evtaren.Tests
{
    /// <summary>
    /// Starts the built program (a copy of its output folder, with the test database, port and file
    /// folder in its config) against an emptied evtaren_test database, and makes its tables through
    /// the first run's jobs.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        public const string Url = "http://127.0.0.1:9187/";
        public const string Hospital = "测试医院";
        // OperationResultType as it is answered
        public const int Success = 1, QueryNull = 2, Error = 3, ParamError = 5, ValueNonExist = 6, ServerException = 7;
        private readonly Process _process;

        public ProgramFixture()
        {
            Sql("DROP DATABASE IF EXISTS evtaren_test; CREATE DATABASE evtaren_test DEFAULT CHARACTER SET utf8mb4;", database: null);
            Folder = Path.Combine(Path.GetTempPath(), "evtaren-tests-" + Guid.NewGuid().ToString("N"));
            Files = Path.Combine(Folder, "files") + "/";
            Directory.CreateDirectory(Files);
            foreach (var file in Directory.GetFiles(BuildFolder()))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            WriteConfig(Path.Combine(Folder, "Evtaren.Api.exe.config"));

            var start = new ProcessStartInfo("mono", "--debug Evtaren.Api.exe")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            _process = Process.Start(start);
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            Client = new HttpClient { BaseAddress = new Uri(Url), Timeout = TimeSpan.FromSeconds(60) };
            WaitFor(() => Answers("api/hosname"), "the program did not start");

            NeededBefore = Get("api/needupdb").ToObject<bool>() && Get("api/needupdbf").ToObject<bool>();
            Started = Get("api/threadupdb").ToObject<bool>();
            WaitFor(() => !Get("api/needupdb").ToObject<bool>(), "the tables were not made");
        }

        public HttpClient Client { get; }
        public string Folder { get; }
        public string Files { get; }
        public bool NeededBefore { get; }
        public bool Started { get; }

        private static string BuildFolder([CallerFilePath] string source = "")
        {
#if DEBUG
            const string configuration = "Debug";
#else
            const string configuration = "Release";
#endif
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "..", "..", "src", "bin", configuration, "net48"));
        }

        private void WriteConfig(string path)
        {
            var config = XDocument.Load(path);
            var settings = new Dictionary<string, string> { ["url"] = Url, ["hosname"] = Hospital, ["maxage"] = "abc", ["filedirectory"] = Files };
            foreach (var add in config.Root.Element("appSettings").Elements("add"))
            {
                if (settings.TryGetValue((string)add.Attribute("key"), out string value))
                    add.SetAttributeValue("value", value);
            }
            var mysql = config.Root.Element("connectionStrings").Elements("add").First(e => (string)e.Attribute("name") == "mysql");
            mysql.SetAttributeValue("connectionString", ((string)mysql.Attribute("connectionString")).Replace("Database=evtaren;", "Database=evtaren_test;"));
            config.Save(path);
        }

        private bool Answers(string path)
        {
            try
            {
                return Client.GetAsync(path).Result.IsSuccessStatusCode;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        private static void WaitFor(Func<bool> condition, string failure)
        {
            for (int i = 0; i < 120; i++)
            {
                if (condition()) return;
                Thread.Sleep(500);
            }
            throw new TimeoutException(failure);
        }

        /// <summary>Runs SQL with its parameters in the test database; answers its rows, the columns joined by tabs.</summary>
        public static string[] Sql(string sql, object parameters = null, string database = "evtaren_test")
        {
            using (var connection = new MySqlConnection("Server=127.0.0.1;User ID=evtaren;Password=evtaren;TreatTinyAsBoolean=false;Database=" + database))
                return connection.Query(sql, parameters).Select(row => string.Join("\t", ((IDictionary<string, object>)row).Values)).ToArray();
        }

        public HttpResponseMessage Send(HttpMethod method, string path, object body = null, string token = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            if (token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return Client.SendAsync(request).Result;
        }

        public JToken Get(string path, string token = null)
        {
            return Read(Send(HttpMethod.Get, path, null, token));
        }

        public JToken Post(string path, object body, string token = null)
        {
            return Read(Send(HttpMethod.Post, path, body, token));
        }

        public static JToken Read(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            string text = response.Content.ReadAsStringAsync().Result;
            return string.IsNullOrEmpty(text) ? JValue.CreateNull() : JToken.Parse(text);
        }

        /// <summary>POST api/token with a form; answers the status and the JSON body.</summary>
        public (HttpStatusCode status, JObject body) Token(params (string key, string value)[] form)
        {
            var response = Client.PostAsync("api/token", new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.key, f.value)))).Result;
            return (response.StatusCode, JObject.Parse(response.Content.ReadAsStringAsync().Result));
        }

        public (HttpStatusCode status, JObject body) SignIn(string account, string password, string scope = null)
        {
            var form = new List<(string, string)> { ("grant_type", "password"), ("username", account), ("password", password), ("client_id", "client_id") };
            if (scope != null) form.Add(("scope", scope));
            return Token(form.ToArray());
        }

        /// <summary>The access token of a successful sign-in.</summary>
        public string TokenOf(string account, string password)
        {
            var (status, body) = SignIn(account, password);
            Assert.Equal(HttpStatusCode.OK, status);
            return (string)body["access_token"];
        }

        /// <summary>Makes a user through api/saveuser as admin; its password is its account id.</summary>
        public void CreateUser(string account, string jurisdiction = "医生")
        {
            var result = Post("api/saveuser", new { AccountID = account, UserName = "测试用户", Jurisdiction = jurisdiction }, TokenOf("admin", "admin"));
            Assert.Equal(Success, (int)result["resultType"]);
        }

        /// <summary>POST api/check/insert as admin; answers the new check's Append (guid, checkid, imagepath).</summary>
        public JToken InsertCheck(string checkpart, string imagename, string creator = "admin", string fingerprint = null, bool nodrawoutline = false, string content = "image")
        {
            var result = Post("api/check/insert", new
            {
                checkpart,
                imagename,
                imagebase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(content)),
                creator,
                creatorname = "医生" + creator,
                imagefingerprint = fingerprint,
                imagefingerno = 1,
                nodrawoutline
            }, TokenOf("admin", "admin"));
            Assert.Equal(Success, (int)result["resultType"]);
            return result["append"];
        }

        /// <summary>Saves a diagnosis with these analysis fields through api/check/dia/save.</summary>
        public JToken Diagnose(JToken check, string cpid, object fields)
        {
            var content = JObject.FromObject(fields);
            content["checkid"] = check["checkid"];
            return Post("api/check/dia/save", new { guid = (string)check["guid"], cpid, rlevel = 3, ContentJson = content.ToString() });
        }

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited) _process.Kill();
            }
            catch (InvalidOperationException) { }
            Client.Dispose();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture> { }
}
