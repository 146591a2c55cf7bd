/*
 * Tests saving a doctor's diagnosis for a check and reading it back through the result lists.
 * Analysis fields such as DiseaseType travel inside a JSON string saved with the diagnosis. They
 * come back either inside that string or as separate camel-cased properties of the list rows.
 * Checks are inserted and diagnosed through the fixture's helpers, and rows are inspected with
 * direct SQL.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static Evtaren.Tests.ProgramFixture;

namespace Evtaren.Tests
{
    /// <summary>Saving a diagnosis and querying the results with their analysis fields.</summary>
    [Collection("program")]
    public class DiagnosisTests
    {
        private readonly ProgramFixture _program;
        private readonly string _admin;

        public DiagnosisTests(ProgramFixture program)
        {
            _program = program;
            _admin = program.TokenOf("admin", "admin");
        }

        [Fact]
        public void SaveDiagnosisWithAnalysisFields()
        {
            var check = _program.InsertCheck("cp_liver", "diagnose.png");
            var result = _program.Diagnose(check, "cp_liver", new { doctor_diag = "肝囊肿", DiseaseType = "良性", Echo_Result = "无回声" });
            Assert.Equal(Success, (int)result["resultType"]);
            // After the save, the check row holds the diagnosis text, ischecked 2 and checkno 3;
            // the three columns come back tab-joined.
            Assert.Equal("肝囊肿\t2\t3", Sql("SELECT doctor_diag, ischecked, checkno FROM checks WHERE guid = @guid", new { guid = (string)check["guid"] })[0]);

            var saved = _program.Get($"api/roi/result?ckGuid={check["guid"]}&cpid=cp_liver", _admin)["append"].Single();
            // contentJson comes back as a string, so it is parsed once more to reach the
            // DiseaseType field.
            Assert.Equal("良性", (string)JObject.Parse((string)saved["contentJson"])["DiseaseType"]);

            // This call has a valid guid but no checkid inside ContentJson, and it is answered
            // with ParamError. The next call has a checkid but an unknown guid and gets
            // ValueNonExist.
            var noCheckId = _program.Post("api/check/dia/save", new { guid = (string)check["guid"], cpid = "cp_liver", rlevel = 3, ContentJson = "{\"DiseaseType\":\"恶性\"}" });
            Assert.Equal(ParamError, (int)noCheckId["resultType"]);
            var unknown = _program.Post("api/check/dia/save", new { guid = "no-such-check", cpid = "cp_liver", rlevel = 3, ContentJson = "{\"checkid\":\"1\"}" });
            Assert.Equal(ValueNonExist, (int)unknown["resultType"]);
        }

        [Fact]
        public void ResultListsCarryTheSavedFields()
        {
            var older = _program.InsertCheck("cp_lymph", "result-1.png");
            var newer = _program.InsertCheck("cp_lymph", "result-2.png");
            _program.Diagnose(older, "cp_lymph", new { DiseaseType = "恶性", Lym_Hilus_Result = "消失", Aspect_Ratio = 1.5 });

            // The draw value is echoed unchanged, the paging convention of the calling table.
            var managed = _program.Post("api/checkresults", new { draw = 9, CheckPart = "cp_lymph" }, _admin);
            Assert.Equal(9, (int)managed["draw"]);
            // Both checks are counted although only the older one was diagnosed.
            Assert.Equal(2, (int)managed["recordsTotal"]);
            // The managed list is newest first, while the report list below is oldest first.
            Assert.Equal(new[] { "result-2.png", "result-1.png" }, managed["data"].Select(r => (string)r["imageName"]));

            var report = _program.Post("api/checkresultasc", new { CheckPart = "cp_lymph" }, _admin);
            Assert.Equal(new[] { "result-1.png", "result-2.png" }, report.Select(r => (string)r["imageName"]));
            Assert.Equal("恶性", (string)report[0]["diseaseType"]);
            // Saved field names come back camel-cased: Lym_Hilus_Result is read as
            // lym_Hilus_Result, and the number 1.5 stays numeric.
            Assert.Equal("消失", (string)report[0]["lym_Hilus_Result"]);
            Assert.Equal(1.5, (double)report[0]["aspect_Ratio"]);

            // Giving a CheckID narrows the comparison list to that one check.
            var compare = _program.Post("api/checkresult", new { CheckPart = "cp_lymph", CheckID = (string)older["checkid"] }, _admin);
            Assert.Equal("恶性", (string)Assert.Single(compare)["diseaseType"]);
        }
    }
}
