/*
 * Tests the two exports: the Excel results workbook, returned as base64 together with its file
 * path, and the image export that copies files into a folder tree. Checks are created under their
 * own doctor ids so that each export picks up only its own rows. Workbook contents are checked by
 * reading the xlsx zip parts directly with regular expressions, not with a spreadsheet library.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using static Evtaren.Tests.ProgramFixture;

namespace Evtaren.Tests
{
    /// <summary>The Excel workbook and the image export.</summary>
    [Collection("program")]
    public class ExportTests
    {
        private readonly ProgramFixture _program;
        private readonly string _admin;

        public ExportTests(ProgramFixture program)
        {
            _program = program;
            _admin = program.TokenOf("admin", "admin");
        }

        /// <summary>The workbook's sheet names and its strings.</summary>
        private static (string[] sheets, string[] strings, string links) Workbook(JToken answer)
        {
            // The answer's bits field holds the whole xlsx file, which is a zip archive of XML
            // parts.
            using (var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String((string)answer["bits"]))))
            {
                string Read(string name) => new StreamReader(zip.GetEntry(name).Open()).ReadToEnd();
                var sheets = Regex.Matches(Read("xl/workbook.xml"), "<sheet name=\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
                // Every text node of the shared string table is collected. The pattern stops at
                // the first '<', so a string containing markup-escaped characters is still
                // compared in its escaped form.
                var strings = Regex.Matches(Read("xl/sharedStrings.xml"), "<t[^>]*>([^<]*)</t>").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
                // The hyperlink relationships of the first sheet exist only when it has links.
                // Without them the links are an empty string, which the thyroid workbook relies
                // on.
                var links = zip.GetEntry("xl/worksheets/_rels/sheet1.xml.rels") == null ? string.Empty : Read("xl/worksheets/_rels/sheet1.xml.rels");
                return (sheets, strings, links);
            }
        }

        [Fact]
        public void BreastWorkbookInEnglishWithHyperlinksAndRoiSheet()
        {
            var drawn = _program.InsertCheck("cp_breast", "export-b1.png", creator: "exportdoc");
            // The analysis values are saved in Chinese, and the asserts below expect their English
            // forms in the workbook, for example 极低回声 as Very Hypoechoic.
            _program.Diagnose(drawn, "cp_breast", new { DiseaseType = "恶性", Shape_Result = "不规则或欠规则,毛刺", Echo_Result = "极低回声", Orientation_Result = "不平行", Orientation_Ratio = 1.2 });
            _program.InsertCheck("cp_breast", "export-b2.png", creator: "exportdoc", nodrawoutline: true);
            string folder = Path.Combine(_program.Folder, "export-breast");

            var answer = _program.Post("api/resultsbit", new { CheckPart = "cp_breast", DoctorID = "exportdoc", FilePath = folder, TimeExtend = "08:15-09:30" }, _admin);
            // The workbook path is the requested folder, a fixed file name prefix and 14 digits,
            // with the .xlsx extension.
            Assert.Matches("^" + Regex.Escape(Path.Combine(folder, "我的结果导出_")) + @"\d{14}\.xlsx$", (string)answer["path"]);
            var (sheets, strings, links) = Workbook(answer);
            Assert.Equal(new[] { "CheckResults", "RoI_Only" }, sheets);
            Assert.Contains("Picture Hyperlink", strings);
            Assert.Contains("Irregular,Skin Needling", strings);
            Assert.Contains("Very Hypoechoic", strings);
            Assert.Contains("Not Parallel", strings);
            Assert.Contains("Malignant", strings);
            // The second check was inserted with nodrawoutline and never diagnosed, yet its image
            // name still appears in the workbook.
            Assert.Contains("export-b2.png", strings);
            // The link target ends in 1530 for the TimeExtend 08:15-09:30. Below it come the
            // doctor folder 医生exportdoc_exportdoc, the part, the diagnosis in both languages, the
            // check id and _1.
            Assert.Matches(@"Target=""export_img_\d{10}1530/医生exportdoc_exportdoc/cp_breast/恶性_Malignant_" + drawn["checkid"] + "_1", links);
        }

        [Fact]
        public void ThyroidWorkbookWithoutHyperlinks()
        {
            var check = _program.InsertCheck("cp_thyroid", "export-t1.png", creator: "thydoc");
            _program.Diagnose(check, "cp_thyroid", new { DiseaseType = "良性", Comp_Result = "海绵状" });
            var answer = _program.Post("api/resultsbit", new { CheckPart = "cp_thyroid", DoctorID = "thydoc", FilePath = Path.Combine(_program.Folder, "export-thyroid") }, _admin);
            var (sheets, strings, _) = Workbook(answer);
            // The thyroid workbook has only the results sheet and no hyperlink column.
            Assert.Equal(new[] { "CheckResults" }, sheets);
            Assert.DoesNotContain("Picture Hyperlink", strings);
            Assert.Contains("Spongiform", strings);
            Assert.Contains("thyroid", strings);
        }

        [Fact]
        public void ExportImagesIntoTheLinkedFolders()
        {
            var check = _program.InsertCheck("cp_kidney", "export-k1.png", creator: "imgdoc", content: "kidney image");
            _program.Diagnose(check, "cp_kidney", new { DiseaseType = "良性" });
            string folder = Path.Combine(_program.Folder, "export-images");
            var result = _program.Post("api/exportimg", new { CheckPart = "cp_kidney", DoctorID = "imgdoc", FilePath = folder, TimeExtend = "10:20-11:45" }, _admin);
            Assert.Equal(Success, (int)result["resultType"]);
            // Assert.Single fails if anything besides the one diagnosed image was written anywhere
            // under the folder.
            string image = Assert.Single(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
            Assert.Equal("kidney image", File.ReadAllText(image));
            // The image lands in the same folder layout as the workbook links; here 10:20-11:45
            // gives the ending 2045.
            Assert.Matches(@"export_img_\d{10}2045/医生imgdoc_imgdoc/cp_kidney/良性_Benign_" + check["checkid"] + "_1/export-k1.png$", image);
        }
    }
}
