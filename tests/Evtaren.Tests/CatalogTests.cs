/*
 * Runs the API through the shared program fixture to test the catalog of check parts, the machine
 * types with their eraser masks, and the machine type and rate stored on a check. Guarded calls
 * use the admin token. All classes in the "program" collection share one running program and its
 * database. So the test that changes the default check part restores it in a finally block, and
 * the other tests insert checks of their own instead of relying on existing rows.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static Evtaren.Tests.ProgramFixture;

namespace Evtaren.Tests
{
    /// <summary>Check parts, machine types with their eraser masks, and a check's machine type and rate.</summary>
    [Collection("program")]
    public class CatalogTests
    {
        private readonly ProgramFixture _program;
        private readonly string _admin;

        public CatalogTests(ProgramFixture program)
        {
            _program = program;
            // xUnit builds a new instance of the class for every test, so this login runs once per
            // test.
            _admin = program.TokenOf("admin", "admin");
        }

        private JToken Default()
        {
            // Assert.Single with a predicate fails unless exactly one part is flagged isDefault,
            // so every read of the default also checks that only one part holds the flag.
            return Assert.Single(_program.Get("api/getdrawSystem")["append"], p => (bool)p["isDefault"]);
        }

        [Fact]
        public void CheckPartsAndTheDefaultPart()
        {
            var parts = _program.Get("api/getdrawSystem")["append"];
            Assert.Equal(7, parts.Count());
            var thyroid = parts.Single(p => (string)p["guid"] == "cp_thyroid");
            Assert.Equal("甲状腺", (string)thyroid["partname"]);
            Assert.Equal("Thyroid", (string)thyroid["partname_en"]);
            Assert.True((bool)thyroid["isActive"]);
            Assert.False((bool)thyroid["nodrawoutline"]);

            // The old default is kept so the finally block can restore it even when an assertion
            // fails; other tests in the collection read the same setting.
            string before = (string)Default()["guid"];
            try
            {
                Assert.Equal("设置成功", (string)_program.Post("api/setDrawSystem", new { systemId = "cp_kidney" }, _admin));
                Assert.Equal("cp_kidney", (string)Default()["guid"]);
                // Setting the default also rewrites the drawSystem key in the program's config
                // file. The key stores the part's name (肾脏), not its guid cp_kidney.
                Assert.Contains("<add key=\"drawSystem\" value=\"肾脏\" />", File.ReadAllText(Path.Combine(_program.Folder, "Evtaren.Api.exe.config")));
            }
            finally
            {
                _program.Post("api/setDrawSystem", new { systemId = before }, _admin);
            }
        }

        [Fact]
        public void MachineTypesAndEraserMasks()
        {
            Assert.Equal(Success, (int)_program.Post("api/insertEraser", new { Value = "Voluson E8", Text = "[0,0,120,60]" }, _admin)["resultType"]);
            Assert.Contains(_program.Get("api/machinetypes", _admin), m => (string)m["value"] == "Voluson E8" && (string)m["text"] == "Voluson E8");
            Assert.Equal("[0,0,120,60]", (string)_program.Get("api/GetErasermaskInfo?mtype=Voluson%20E8", _admin)["append"]);
            // Posting the same machine type again replaces its mask instead of adding a second
            // one, as the next read returns only the new rectangle.
            _program.Post("api/insertEraser", new { Value = "Voluson E8", Text = "[1,1,50,50]" }, _admin);
            Assert.Equal("[1,1,50,50]", (string)_program.Get("api/GetErasermaskInfo?mtype=Voluson%20E8", _admin)["append"]);
            // An unknown machine type is answered with QueryNull rather than a failure status.
            Assert.Equal(QueryNull, (int)_program.Get("api/GetErasermaskInfo?mtype=unknown", _admin)["resultType"]);
        }

        [Fact]
        public void CheckMachineTypeAndRateBecomeDefaults()
        {
            var check = _program.InsertCheck("cp_liver", "roi-defaults.png");
            Assert.Equal(Success, (int)_program.Post("api/roi/machinetype", new { CheckId = (string)check["guid"], MachineType = "Aixplorer" }, _admin)["resultType"]);
            Assert.Equal(Success, (int)_program.Post("api/roi/rate", new { CheckId = (string)check["guid"], Rate = "12MHz" }, _admin)["resultType"]);
            Assert.Equal("Aixplorer", (string)_program.Get("api/roi/machinetype", _admin));
            Assert.Equal("12MHz", (string)_program.Get("api/roi/rate", _admin));
            var image = Assert.Single(_program.Get("api/roi/cklist?cid=" + check["checkid"], _admin));
            Assert.Equal("Aixplorer", (string)image["machineType"]);
            Assert.Equal("12MHz", (string)image["rate"]);

            var next = _program.InsertCheck("cp_liver", "roi-defaults-next.png");
            // A check inserted afterwards already carries Aixplorer and 12MHz in its row, so the
            // last values set become the defaults. Sql returns each row as its columns joined by
            // tabs.
            Assert.Equal("Aixplorer\t12MHz", Sql("SELECT machinetype, check_rate FROM checks WHERE guid = @guid", new { guid = (string)next["guid"] })[0]);

            // A rate posted for a check that does not exist is refused with ValueNonExist, and the
            // stored default stays 12MHz.
            Assert.Equal(ValueNonExist, (int)_program.Post("api/roi/rate", new { CheckId = "no-such-check", Rate = "1MHz" }, _admin)["resultType"]);
            Assert.Equal("12MHz", (string)_program.Get("api/roi/rate", _admin));
        }
    }
}
