/*
 * Checks what the fixture's first start left behind and the program's fixed answers: the table
 * flags read before and after the tables were made, seed rows counted by direct SQL, version and
 * hospital strings, the language dictionary, the help page, operationlog rows and the log file
 * written when a service throws. Answers come through Get, which already asserts 200, or through
 * Send where the status or raw body is the point.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;
using static Evtaren.Tests.ProgramFixture;

namespace Evtaren.Tests
{
    /// <summary>The first run, system information, the language file, help pages, the operation log and errors.</summary>
    [Collection("program")]
    public class StartTests
    {
        private readonly ProgramFixture _program;

        public StartTests(ProgramFixture program)
        {
            _program = program;
        }

        [Fact]
        public void FirstRunMakesTablesAndSeedRows()
        {
            // Both flags were read in the fixture constructor before it waited, so they show the
            // empty database; afterwards the update flags read false.
            Assert.True(_program.NeededBefore);
            Assert.True(_program.Started);
            Assert.False(_program.Get("api/needupdbf").ToObject<bool>());
            Assert.False(_program.Get("api/threadupdb").ToObject<bool>());
            Assert.Equal("7", Sql("SELECT COUNT(*) FROM checkparts")[0]);
            Assert.Equal("4", Sql("SELECT COUNT(*) FROM permissions")[0]);
            // Sql joins columns with tabs, so "1\t1" means IsInitial and IsActive are both 1 for
            // admin stored with MD5('admin').
            Assert.Equal("1\t1", Sql("SELECT IsInitial, IsActive FROM accounts WHERE AccountID = 'admin' AND Password = MD5('admin')")[0]);
        }

        [Fact]
        public void SystemInformation()
        {
            string version = (string)_program.Get("api/version");
            Assert.Matches(@"^\d+\.\d+\.\d+\.\d+ - 测试版$", version);
            Assert.Equal(string.Join(".", version.Split('.').Take(2)) + " - 测试版", (string)_program.Get("api/versionb"));
            Assert.Equal(Hospital, (string)_program.Get("api/hosname"));
            // The fixture writes maxage as "abc", yet 14 is answered.
            Assert.Equal("14", (string)_program.Get("api/s_maxage"));
        }

        [Fact]
        public void LanguageDictionary()
        {
            var languages = _program.Get("api/data/lang");
            Assert.Equal("暂无数据", (string)languages["nodatas"]);
            Assert.Equal("请输入登录账号", (string)languages["valid_message13"]);
        }

        [Fact]
        public void HelpPageListsRoutesWithSummaries()
        {
            // Send is used because the help page is HTML, not JSON.
            string html = _program.Send(HttpMethod.Get, "api/help").Content.ReadAsStringAsync().Result;
            Assert.Contains("国际化", html);
        }

        [Fact]
        public void TracedActionsAreLogged()
        {
            _program.Get("api/s_maxage");
            // Contains rather than an exact match, because other tests add their own log rows.
            Assert.Contains("Home\tGetMaxAge\tGET\t获取患者最大年龄", Sql("SELECT Controller, Action, Method, Message FROM operationlog"));

            var result = _program.Post("api/setDrawSystem", new { systemId = "none" }, _program.TokenOf("admin", "admin"));
            Assert.Equal("系统部位设置失败", (string)result);
            // The Response column holds the answer as serialized JSON, with its quotes.
            Assert.Contains("admin\tsetDrawSystem\t\"系统部位设置失败\"", Sql("SELECT UserName, Action, Response FROM operationlog WHERE Method = 'POST'"));
        }

        [Fact]
        public void ServiceExceptionIsLoggedAndAnswered202()
        {
            // ContentJson is not valid JSON, and no token is sent; the program answers 202 with a
            // ResultType of ServerException.
            var response = _program.Send(HttpMethod.Post, "api/check/dia/save", new { guid = "x", cpid = "cp_breast", ContentJson = "{not json" });
            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            Assert.Equal(ServerException, (int)Newtonsoft.Json.Linq.JToken.Parse(response.Content.ReadAsStringAsync().Result)["ResultType"]);
            string log = File.ReadAllText(Path.Combine(_program.Folder, "logs", "evtaren.log"));
            Assert.Contains("Evtaren.Core.Lib.multiPartsFactoryService|Evtaren.API.Entity.MultiBaseModel ChangeResultObj(System.String, System.String) - ERROR:", log);
        }
    }
}
