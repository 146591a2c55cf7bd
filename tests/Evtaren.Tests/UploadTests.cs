/*
 * Builds the upload requests of a check through api/data/getuploaddata, whose type picks the step.
 * Type 1 gives the 04 document with images and no results, and type 2 gives the 05 document with
 * diagnosis and results and writes an uploadrequest row with status N. Types 3, 4 and 5 then
 * answer X, set that row to processing and return a trace. The analysis service is toggled by
 * successive calls to one endpoint.
 */
using System.Linq;
using Xunit;
using static Evtaren.Tests.ProgramFixture;

namespace Evtaren.Tests
{
    /// <summary>Upload requests and the analysis service.</summary>
    [Collection("program")]
    public class UploadTests
    {
        private readonly ProgramFixture _program;
        private readonly string _admin;

        public UploadTests(ProgramFixture program)
        {
            _program = program;
            _admin = program.TokenOf("admin", "admin");
        }

        /// <summary>
        /// Only guid and type vary; account, part, role and outline flag are fixed.
        /// </summary>
        private Newtonsoft.Json.Linq.JToken Upload(string guid, int type)
        {
            return _program.Get($"api/data/getuploaddata?accountid=admin&checkpart=cp_breast&type={type}&role=4&nodrawoutline=false&guid={guid}", _admin);
        }

        [Fact]
        public void UploadRequestsOfACheck()
        {
            var check = _program.InsertCheck("cp_breast", "upload.png");
            _program.Diagnose(check, "cp_breast", new { doctor_diag = "纤维腺瘤", DiseaseType = "良性" });
            string guid = (string)check["guid"];

            var request04 = Upload(guid, 1);
            Assert.Equal("04", (string)request04["doctype"]);
            Assert.Equal("04", (string)request04["family"]);
            Assert.Equal(guid, (string)request04["check"]["guid"]);
            Assert.Equal("upload.png", (string)request04["images"].Single()["imagename"]);
            Assert.Null(request04["results"]);

            var request05 = Upload(guid, 2);
            Assert.Equal("05", (string)request05["doctype"]);
            Assert.Equal("纤维腺瘤", (string)request05["diagnosis"]);
            Assert.Equal("良性", (string)request05["results"].Single()["DiseaseType"]);
            Assert.Equal("05\tN", Sql("SELECT doctype, status FROM uploadrequest WHERE checkguid = @guid", new { guid })[0]);

            // The order matters: 3 answers X before processing, 4 moves the row to processing, and
            // 5 then answers a four-line trace ending with that status.
            Assert.Equal("X", (string)Upload(guid, 3)["message"]);
            Assert.Equal("processing", (string)Upload(guid, 4)["message"]);
            Assert.Equal("processing", Sql("SELECT status FROM uploadrequest WHERE checkguid = @guid", new { guid })[0]);
            string trace = (string)Upload(guid, 5)["append"];
            Assert.Equal(4, trace.Split('\n').Length);
            Assert.EndsWith("admin status processing", trace);

            // An unknown guid, and a check with no 05 request asked for type 3, both answer
            // ValueNonExist.
            Assert.Equal(ValueNonExist, (int)Upload("no-such-check", 1)["resultType"]);
            var other = _program.InsertCheck("cp_breast", "upload-none.png");
            Assert.Equal(ValueNonExist, (int)Upload((string)other["guid"], 3)["resultType"]);
        }

        [Fact]
        public void AnalysisServiceStartsAndStops()
        {
            // Each call flips the service, so the first call here starts it (true) and the second
            // stops it (false); any other call in the run would shift this.
            var started = _program.Get("api/analyload");
            Assert.Equal(Success, (int)started["resultType"]);
            Assert.True((bool)started["append"]);
            var stopped = _program.Get("api/analyload");
            Assert.False((bool)stopped["append"]);
        }
    }
}
