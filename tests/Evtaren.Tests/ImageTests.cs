/*
 * Tests how images enter as checks and how they are listed, edited, served and deleted. Image
 * bytes are posted as base64 of short texts, so written files can be compared as text. Checks come
 * from the fixture's InsertCheck, and other calls use the admin token. Results are checked through
 * the API, the files under the fixture's Files root, and direct SQL on the checks and results
 * tables. A check's first image is result 1 with image type 1, and a Doppler image is added as
 * result 2 with image type 2.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;
using static Evtaren.Tests.ProgramFixture;

namespace Evtaren.Tests
{
    /// <summary>Image intake, the check lists, check edits and image serving.</summary>
    [Collection("program")]
    public class ImageTests
    {
        private readonly ProgramFixture _program;
        private readonly string _admin;

        public ImageTests(ProgramFixture program)
        {
            _program = program;
            _admin = program.TokenOf("admin", "admin");
        }

        private static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void InsertCheckWritesImageCheckAndResult()
        {
            var check = _program.InsertCheck("cp_breast", "intake.jpg", content: "jpeg bytes");
            // The returned imagepath is relative and is appended directly to the fixture's Files
            // root.
            Assert.Equal("jpeg bytes", File.ReadAllText(_program.Files + (string)check["imagepath"]));
            Assert.Equal("cp_breast\tintake.jpg\t0", Sql("SELECT checkpart, imagename, ischecked FROM checks WHERE guid = @guid", new { guid = (string)check["guid"] })[0]);
            // Inserting a check also writes its first result row, which points at the same image
            // path.
            Assert.Equal("1\t1\t" + check["imagepath"], Sql("SELECT resultno, imagetype, imagepath FROM results WHERE checkguid = @guid", new { guid = (string)check["guid"] })[0]);

            // Without imagebase64 the insert is refused with ParamError.
            var missing = _program.Post("api/check/insert", new { checkpart = "cp_breast", imagename = "x.png", creator = "admin", creatorname = "管理员" }, _admin);
            Assert.Equal(ParamError, (int)missing["resultType"]);
        }

        [Fact]
        public void InsertDopplerImage()
        {
            var check = _program.InsertCheck("cp_breast", "doppler-base.png");
            var result = _program.Post("api/check/insertc", new { guid = (string)check["guid"], checkpart = "cp_breast", imagename = "color.png", imagebase64 = Base64("color"), creator = "admin", creatorname = "管理员" }, _admin);
            Assert.Equal(Success, (int)result["resultType"]);
            var doppler = result["append"].Single(r => (int)r["imagetype"] == 2);
            Assert.Equal(2, (int)doppler["resultno"]);
            Assert.Equal("color", File.ReadAllText(_program.Files + (string)doppler["imagepath"]));
            // The answer lists every result of the check, here the original image and the Doppler
            // one.
            Assert.Equal(2, result["append"].Count());

            // The Doppler insert refuses a missing image with ParamError and an unknown check guid
            // with ValueNonExist.
            var missing = _program.Post("api/check/insertc", new { guid = (string)check["guid"], checkpart = "cp_breast", imagename = "color.png", creator = "admin", creatorname = "管理员" }, _admin);
            Assert.Equal(ParamError, (int)missing["resultType"]);
            var unknown = _program.Post("api/check/insertc", new { guid = "no-such-check", checkpart = "cp_breast", imagename = "c.png", imagebase64 = Base64("c"), creator = "admin", creatorname = "管理员" }, _admin);
            Assert.Equal(ValueNonExist, (int)unknown["resultType"]);
        }

        [Fact]
        public void CheckListsFilterPageAndCount()
        {
            var first = _program.InsertCheck("cp_axllymph", "list-a.png");
            _program.InsertCheck("cp_axllymph", "list-b.png");
            _program.InsertCheck("cp_axllymph", "list-c.png", nodrawoutline: true);
            // Examining the first check moves it out of the new state, which the counts below
            // reflect.
            _program.Post("api/check/examine", new { guid = (string)first["guid"], customeno = "L-1", creator = "admin" }, _admin);

            // imagename works as a partial match, and the list is newest first, two rows per page.
            var page = _program.Post("api/check/list", new { checkpart = "cp_axllymph", imagename = "list-", page = 1, rows = 2 }, _admin);
            Assert.Equal(new[] { "list-c.png", "list-b.png" }, page.Select(c => (string)c["imagename"]));
            // The counts cover all three matching checks, not just the page: two new, one examined
            // and none finished.
            Assert.Equal(2, (int)page[0]["count_new"]);
            Assert.Equal(1, (int)page[0]["count_ing"]);
            Assert.Equal(0, (int)page[0]["count_end"]);
            Assert.Equal("list-a.png", (string)Assert.Single(_program.Post("api/check/list", new { checkpart = "cp_axllymph", imagename = "list-", page = 2, rows = 2 }, _admin))["imagename"]);

            var outline = _program.Post("api/check/listforoutline", new { checkpart = "cp_axllymph", imagename = "list-" }, _admin);
            // The outline list leaves out list-c.png, which was inserted with nodrawoutline.
            Assert.Equal(new[] { "list-b.png", "list-a.png" }, outline.Select(c => (string)c["imagename"]));
        }

        [Fact]
        public void ServeImageBytes()
        {
            var check = _program.InsertCheck("cp_breast", "served.png", content: "png bytes");
            // The relative imagepath from the insert is passed straight to the image endpoint as
            // its path.
            var response = _program.Send(HttpMethod.Get, "api/img?path=" + check["imagepath"]);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The media type comes back as image/png for the .png image.
            Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("png bytes", response.Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.NotFound, _program.Send(HttpMethod.Get, "api/img?path=missing/none.png").StatusCode);
        }

        [Fact]
        public void DesensitizedImageKeepsTheOriginal()
        {
            var check = _program.InsertCheck("cp_bladder", "desensitize.png", content: "original");
            string path = (string)check["imagepath"];
            var body = new { guid = (string)check["guid"], imagepath = path, imagebase64 = Base64("erased"), userid = "admin", checkpart = "cp_bladder", list = new[] { new { startX = 1.234, endX = 20, startY = 3, endY = 40, scale = 1 } } };
            Assert.Equal(Success, (int)_program.Post("api/CheckImg/save", body, _admin)["resultType"]);
            // The original is expected next to the image, with _source before the extension: a
            // path ending b.png gives b_source.png.
            string source = path.Insert(path.LastIndexOf('.'), "_source");
            Assert.Equal("erased", File.ReadAllText(_program.Files + path));
            Assert.Equal("original", File.ReadAllText(_program.Files + source));
            // The erased rectangles are stored as JSON in the result's eraserpoints column.
            Assert.Contains("\"startX\":1.23", Sql("SELECT eraserpoints FROM results WHERE checkguid = @guid", new { guid = (string)check["guid"] })[0]);

            // a second save keeps the first original
            _program.Post("api/CheckImg/save", new { guid = (string)check["guid"], imagepath = path, imagebase64 = Base64("erased twice"), userid = "admin", checkpart = "cp_bladder" }, _admin);
            // The second save carries no rectangle list, and the _source file still holds the
            // first original.
            Assert.Equal("original", File.ReadAllText(_program.Files + source));

            var listed = Assert.Single(_program.Post("api/check/list", new { checkpart = "cp_bladder", imagename = "desensitize" }, _admin));
            // After desensitizing, the list points at the _source copy rather than the erased
            // image.
            Assert.EndsWith("_source.png", (string)listed["imagepath"]);
        }

        [Fact]
        public void DeleteChecksAndDopplerImages()
        {
            var check = _program.InsertCheck("cp_kidney", "delete-me.png");
            var color = _program.Post("api/check/insertc", new { guid = (string)check["guid"], checkpart = "cp_kidney", imagename = "c.png", imagebase64 = Base64("c"), creator = "admin", creatorname = "管理员" }, _admin);
            string colorPath = (string)color["append"].Single(r => (int)r["imagetype"] == 2)["imagepath"];

            // Deleting the color image removes its file and its result row, leaving only the
            // original result.
            Assert.Equal(Success, (int)_program.Post("api/roi/color/delete", new { guid = (string)check["guid"] }, _admin)["resultType"]);
            Assert.False(File.Exists(_program.Files + colorPath));
            Assert.Equal("1", Sql("SELECT COUNT(*) FROM results WHERE checkguid = @guid", new { guid = (string)check["guid"] })[0]);

            // Deleting the check removes its image file, its row and all its result rows.
            Assert.Equal(Success, (int)_program.Post("api/check/delete", new { guid = (string)check["guid"] }, _admin)["resultType"]);
            Assert.False(File.Exists(_program.Files + (string)check["imagepath"]));
            Assert.Equal("0", Sql("SELECT COUNT(*) FROM checks WHERE guid = @guid", new { guid = (string)check["guid"] })[0]);
            Assert.Equal("0", Sql("SELECT COUNT(*) FROM results WHERE checkguid = @guid", new { guid = (string)check["guid"] })[0]);
        }

        [Fact]
        public void ExamineSetsPatientNumber()
        {
            var check = _program.InsertCheck("cp_kidney", "examine.png");
            Assert.Equal(Success, (int)_program.Post("api/check/examine", new { guid = (string)check["guid"], customeno = "P-778", creator = "admin" }, _admin)["resultType"]);
            // The patient number alone is enough to filter the list, and examining sets ischecked
            // to 1.
            var listed = Assert.Single(_program.Post("api/check/list", new { customeno = "P-778" }, _admin));
            Assert.Equal(1, (int)listed["ischecked"]);
            // An unknown guid is answered with ValueNonExist.
            Assert.Equal(ValueNonExist, (int)_program.Post("api/check/examine", new { guid = "no-such-check", customeno = "P-1" }, _admin)["resultType"]);
        }

        [Fact]
        public void RepeatedFingerprints()
        {
            var check = _program.InsertCheck("cp_thyroid", "finger.png", fingerprint: "fp-repeat-1");
            var repeats = _program.Post("api/results/repeat", new { imagefingerprint = "fp-repeat-1", checkpart = "cp_thyroid" }, _admin);
            // The repeat lookup finds earlier results with the same fingerprint in the given check
            // part.
            Assert.Equal((string)check["guid"], (string)Assert.Single(repeats)["checkguid"]);
            // The same fingerprint under another check part finds nothing.
            Assert.Empty(_program.Post("api/results/repeat", new { imagefingerprint = "fp-repeat-1", checkpart = "cp_breast" }, _admin));
        }
    }
}
