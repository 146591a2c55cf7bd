/*
 * Fills checks through the fixture and direct SQL, then reads back the workload per doctor and the
 * census per part and diagnosis. Other tests write to the same tables, so assertions pick their
 * own rows by doctor account or diagnosis. The one test that hides every check restores them in a
 * finally block so later tests still see them.
 */
using System;
using System.Linq;
using Xunit;
using static Evtaren.Tests.ProgramFixture;

namespace Evtaren.Tests
{
    /// <summary>Workload and census statistics.</summary>
    [Collection("program")]
    public class StatisticsTests
    {
        private readonly ProgramFixture _program;
        private readonly string _admin;

        public StatisticsTests(ProgramFixture program)
        {
            _program = program;
            // xUnit builds a new instance for each test, so a fresh admin token is taken each
            // time.
            _admin = program.TokenOf("admin", "admin");
        }

        [Fact]
        public void WorkloadPerDoctorSinceThePeriod()
        {
            var first = _program.InsertCheck("cp_breast", "work-1.png", creator: "workdoc");
            _program.InsertCheck("cp_breast", "work-2.png", creator: "workdoc");
            var old = _program.InsertCheck("cp_breast", "work-3.png", creator: "workdoc");
            _program.Diagnose(first, "cp_breast", new { DiseaseType = "良性" });
            Sql("UPDATE checks SET isupload = 1 WHERE guid = @guid", new { guid = (string)first["guid"] });
            // Moves the third check to 2020 so it falls outside the week but still counts under
            // all.
            Sql("UPDATE checks SET createtime = @createtime WHERE guid = @guid", new { createtime = new DateTime(2020, 1, 1), guid = (string)old["guid"] });

            var week = _program.Post("api/workload", new { SearchStr1 = "week" }, _admin).Single(r => (string)r["key2"] == "workdoc");
            Assert.Equal("医生workdoc", (string)week["key1"]);
            // The week holds the two recent checks (value1); value2 and value3 each come to 1,
            // which matches the one check that is both diagnosed and marked uploaded.
            Assert.Equal(new[] { 2, 1, 1 }, new[] { (int)week["value1"], (int)week["value2"], (int)week["value3"] });
            var all = _program.Post("api/workload", new { SearchStr1 = "all" }, _admin).Single(r => (string)r["key2"] == "workdoc");
            Assert.Equal(3, (int)all["value1"]);
        }

        [Fact]
        public void WorkloadWithoutData()
        {
            // Keeps the guids that were active so the finally block restores only those.
            var active = Sql("SELECT guid FROM checks WHERE isactive = 1");
            Sql("UPDATE checks SET isactive = 0");
            try
            {
                // With no active checks the endpoint still answers one placeholder row, 暂无数据 with
                // a count of 0.
                var row = Assert.Single(_program.Post("api/workload", new { SearchStr1 = "month" }, _admin));
                Assert.Equal("暂无数据", (string)row["key1"]);
                Assert.Equal(0, (int)row["value1"]);
            }
            finally
            {
                // Skipped when no check was active, so the IN list is never empty.
                if (active.Length > 0)
                    Sql("UPDATE checks SET isactive = 1 WHERE guid IN @active", new { active });
            }
        }

        [Fact]
        public void CensusPerPartAndDiagnosis()
        {
            var a = _program.InsertCheck("cp_axllymph", "census-1.png");
            var b = _program.InsertCheck("cp_axllymph", "census-2.png");
            _program.InsertCheck("cp_axllymph", "census-3.png");
            _program.Diagnose(a, "cp_axllymph", new { doctor_diag = "反应性增生" });
            _program.Diagnose(b, "cp_axllymph", new { doctor_diag = "反应性增生" });
            // dates as the API writes them
            string today = DateTime.Now.ToString("yyyy-MM-dd 00:00:00");

            // StartTime and EndTime on the same midnight still match checks made today.
            var counts = _program.Post("api/workCensus", new { StartTime = today, EndTime = today, CheckPart = "cp_axllymph" }, _admin);
            // Two checks carry 反应性增生; the undiagnosed third does not add to that row.
            Assert.Equal(2, (int)counts.Single(r => (string)r["key2"] == "反应性增生")["value1"]);
            Assert.All(counts, r => Assert.Equal("cp_axllymph", (string)r["key1"]));
            Assert.Empty(_program.Post("api/workCensus", new { StartTime = "2001-01-01 00:00:00", EndTime = "2001-12-31 00:00:00", CheckPart = "cp_axllymph" }, _admin));
        }
    }
}
