/*
 * Turns a list of ultrasound CheckResults into an Excel workbook and returns it as a Base64
 * string, with the column layout chosen by the body part of the first result. ExportResultsBase64
 * is the entry point. Each per-part method either handles its own part code or passes the whole
 * list to the next method in the chain: breast → thyroid → liver → lymph/axllymph → bladder →
 * kidney, and kidney returns null for anything else. Each part method fills two string DataTables,
 * one for items with analysed outline data and one for items flagged NoDrawOutline, translating
 * the Chinese findings into English labels on the way. ExportExcel then writes one or two
 * worksheets through EPPlus and encodes the package bytes. A non-empty timeExtend adds a Picture
 * Hyperlink column whose cells become relative links.
 */
using log4net;
using Evtaren.Core.Lib;
using Evtaren.Logging;
using Evtaren.Dao.Entity;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Evtaren.Api.Modules
{
    /// <summary>
    /// All members are static and every table, row and workbook lives in locals, so nothing carries
    /// over between exports; the logger is the only shared field.
    /// </summary>
    public class ExportExcelUtil
    {
        /// <summary>
        /// Shared logger for the catch blocks: the part methods log and then continue to export,
        /// and ExportExcel logs and returns null. GetIntData swallows its errors without logging.
        /// </summary>
        private static ILog _log = Journal.Log;

        /// <summary>
        /// Entry point for every body part. A null or empty list returns null. Only results[0]
        /// decides the layout, so all rows, whatever their own CheckPart, are written with that
        /// part's columns. timeExtend does two jobs: when non-empty it adds the hyperlink column,
        /// and it is passed on to the image-folder lookup for each row.
        /// </summary>
        public static string ExportResultsBase64(List<CheckResults> results, string timeExtend)
        {
            if (results == null || !(results.Count > 0)) return null;
            // The part code is the second '_'-separated segment of CheckPart; for example,
            // "a_breast_x" gives "breast". This line runs before the try block, so a CheckPart
            // with no underscore throws IndexOutOfRangeException out to the caller.
            string partCode = results[0].CheckPart.Split('_')[1];
            // Any part other than breast goes down the chain, starting with thyroid, and the
            // chain's result is returned unchanged.
            if (partCode != "breast")
                return ExportResultsBase64_Thy(results, timeExtend);

            String base64str = null;
            // dt holds analysed rows: 40 columns, or 41 with the hyperlink. dt_NoDraw holds items
            // with NoDrawOutline set: 8 columns, or 9. Columns.Add(name) creates string-typed
            // columns, so every cell value is text.
            DataTable dt = new DataTable();
            DataTable dt_NoDraw = new DataTable();

            // Column setup and row loading share one try. An exception on any item is logged and
            // ends the loop, but rows loaded before it are still exported after the catch.
            try
            {
                // Column order is the contract. LoadDataRow fills a row by position, so each array
                // built below must list its values in exactly this order and number.
                dt.Columns.Add("Parts");
                dt.Columns.Add("Image Type");
                dt.Columns.Add("File Name");
                // Picture Hyperlink is index 3, right after File Name. WriteImageHyperLink inserts
                // at that same index, and both places use the same non-empty test on timeExtend,
                // which keeps the value count equal to the column count.
                if (!string.IsNullOrEmpty(timeExtend))
                    dt.Columns.Add("Picture Hyperlink");
                dt.Columns.Add("Finger Print No");
                dt.Columns.Add("Quality Level");
                dt.Columns.Add("RoI Coordinates");
                dt.Columns.Add("Orientation");
                dt.Columns.Add("Orientation Points");
                dt.Columns.Add("Orientation Ratio");
                dt.Columns.Add("Shape");
                dt.Columns.Add("Irregular Points");
                dt.Columns.Add("Large Lobulation Points");
                dt.Columns.Add("Differential Leaf Points");
                dt.Columns.Add("Angulation Points");
                dt.Columns.Add("Skin Needling Points");
                dt.Columns.Add("Edges");
                dt.Columns.Add("Not Clear Points");
                dt.Columns.Add("Echogenicity");
                dt.Columns.Add("Echogenicity Main");
                dt.Columns.Add("Anechoic Rects");
                dt.Columns.Add("Very Hypoechoic Rects");
                dt.Columns.Add("Hypoechoic Rects");
                dt.Columns.Add("Isoechoic Rects");
                dt.Columns.Add("Hyperechoic Rects");
                dt.Columns.Add("Calcification");
                dt.Columns.Add("Macrocalcification Rects");
                dt.Columns.Add("Microcalcification Rects");
                dt.Columns.Add("Intraductal Calcification Rects");
                dt.Columns.Add("Hyperechoic Halo");
                dt.Columns.Add("Hyperechoic Halo Points");
                dt.Columns.Add("Posterior Features");
                dt.Columns.Add("Enhancement Points");
                dt.Columns.Add("Shadowing Points");
                dt.Columns.Add("Lateral Acoustic Shadow");
                dt.Columns.Add("Lateral Acoustic Shadow Points");
                dt.Columns.Add("Isoecho Contrast Points");
                dt.Columns.Add("Pathology");
                dt.Columns.Add("Review Result");
                dt.Columns.Add("Pathology Report");
                // No. receives CheckID, the last value in every row array.
                dt.Columns.Add("No.");

                // The outline-less sheet keeps only identification, the RoI points and two
                // pathology fields. Its Pathology Report column is filled from Havepathology as
                // Yes/No, just as in the analysed sheet.
                dt_NoDraw.Columns.Add("Parts");
                dt_NoDraw.Columns.Add("Image Type");
                dt_NoDraw.Columns.Add("File Name");
                if (!string.IsNullOrEmpty(timeExtend))
                    dt_NoDraw.Columns.Add("Picture Hyperlink");
                dt_NoDraw.Columns.Add("Finger Print No");
                dt_NoDraw.Columns.Add("RoI Coordinates");
                dt_NoDraw.Columns.Add("Pathology");
                dt_NoDraw.Columns.Add("Pathology Report");
                dt_NoDraw.Columns.Add("No.");

                // Each item lands in exactly one of the two tables, chosen by NoDrawOutline.
                foreach (var item in results)
                {
                    if (!item.NoDrawOutline)
                    {
                        //分析数据
                        string shaperesult = string.Empty;
                        // A null Shape_Result is turned into an empty string for the test, so the
                        // whole block is skipped and Shape stays empty. Otherwise a base verdict
                        // is set first, then each feature tag is appended with a leading comma.
                        // For example, text containing 不规则或欠规则 and 毛刺 gives "Irregular,Skin
                        // Needling". If neither base phrase is present, the string starts with the
                        // comma, for example ",Angulation".
                        if (!string.IsNullOrEmpty(item.Shape_Result?? string.Empty))
                        {
                            // else-if keeps a single base verdict. 规则或尚规则 does not occur inside
                            // 不规则或欠规则, so the two phrases cannot both match.
                            if (item.Shape_Result.Contains("规则或尚规则"))
                            {
                                shaperesult = "Regular";
                            }
                            else if (item.Shape_Result.Contains("不规则或欠规则"))
                            {
                                shaperesult = "Irregular";
                            }
                            // The four feature checks are independent ifs, so any combination can
                            // be appended, always in this fixed order.
                            if (item.Shape_Result.Contains("大分叶"))
                            {
                                shaperesult += ",Large Lobulation";
                            }
                            if (item.Shape_Result.Contains("微分叶"))
                            {
                                shaperesult += ",Differential Leaf";
                            }
                            if (item.Shape_Result.Contains("成角"))
                            {
                                shaperesult += ",Angulation";
                            }
                            if (item.Shape_Result.Contains("毛刺"))
                            {
                                shaperesult += ",Skin Needling";
                            }
                        }
                        // Each echo category found appends its label plus a comma, and the
                        // trailing comma is trimmed at the end. For example, text with 无回声 and 等回声
                        // gives "Anechoic,Isoechoic"; text with none of them gives an empty
                        // string.
                        string echoresult = item.Echo_Result?? string.Empty;
                        string echoresult_new = string.Empty;
                        if (echoresult.Contains("无回声")) echoresult_new += "Anechoic,";
                        if (echoresult.Contains("极低回声")) echoresult_new += "Very Hypoechoic,";
                        // 极低 is removed before this test because 极低回声 contains 低回声. Without the
                        // removal, a very hypoechoic finding would also be tagged Hypoechoic. Text
                        // such as "极低回声,低回声" still gets both tags, because the second 低回声 survives
                        // the removal.
                        if (echoresult.Replace("极低", string.Empty).Contains("低回声")) echoresult_new += "Hypoechoic,";
                        if (echoresult.Contains("等回声")) echoresult_new += "Isoechoic,";
                        if (echoresult.Contains("高回声")) echoresult_new += "Hyperechoic,";
                        echoresult_new = echoresult_new.TrimEnd(',');
                        // The main echo holds one label. The checks are plain assignments, not
                        // appends, so when several match, the last in this order wins. For
                        // example, text with 无回声 and 高回声 gives "Hyperechoic".
                        string echoresult_m = item.Echo_Main?? string.Empty;
                        string echoresult_m_new =string.Empty;
                        if (echoresult_m.Contains("无回声")) echoresult_m_new="Anechoic";
                        if (echoresult_m.Contains("极低回声")) echoresult_m_new="Very Hypoechoic";
                        if (echoresult_m.Replace("极低", string.Empty).Contains("低回声")) echoresult_m_new="Hypoechoic";
                        if (echoresult_m.Contains("等回声")) echoresult_m_new="Isoechoic";
                        if (echoresult_m.Contains("高回声")) echoresult_m_new="Hyperechoic";
                        string calcresult = item.Calc_Result?? string.Empty;
                        string calcresult_new = string.Empty;
                        // 无钙化 sets None and skips the coarse and micro checks. The intraductal
                        // check sits outside the else, so it can still append, giving
                        // "None,Intraductal Calcification".
                        if (calcresult.Contains("无钙化")) calcresult_new = "None,";
                        else
                        {
                            // These match single characters, so any text containing 粗 or 微 counts.
                            // Text with both gives "Macrocalcifications,Microcalcifications".
                            if (calcresult.Contains("粗")) calcresult_new += "Macrocalcifications,";
                            if (calcresult.Contains("微")) calcresult_new += "Microcalcifications,";
                        }
                        if (calcresult.Contains("导管内钙化")) calcresult_new += "Intraductal Calcification,";
                        calcresult_new = calcresult_new.TrimEnd(',');
                        string pfresult = item.Pf_Result?? string.Empty;
                        string pfresult_new = string.Empty;
                        // Posterior features are independent tags joined with commas, in the fixed
                        // order Enhancement, Normal, Shadowing.
                        if (pfresult.Contains("增强")) pfresult_new += "Enhancement,";
                        if (pfresult.Contains("不变")) pfresult_new += "Normal,";
                        if (pfresult.Contains("衰减")) pfresult_new += "Shadowing,";
                        pfresult_new = pfresult_new.TrimEnd(',');

                        // One value per dt column, in column order. ImageType null or ≤1 becomes
                        // B-Model, any larger value Doppler. A missing finger number becomes "-1"
                        // and a missing orientation ratio "0". Quality grades 甲乙丙丁 become A–D by
                        // character replacement. Orientation, edges, halo, lateral shadow and the
                        // pathology fields use exact equality, so any other text, or null, gives
                        // an empty cell. Point and rect strings pass through untouched, with null
                        // becoming empty.
                        string[] arrays = new string[] {
                        item.CheckPart.Split('_')[1],
                        (item.ImageType ?? 0) <= 1 ? "B-Model" : "Doppler",
                        item.ImageName,
                        (item.ImageFingerNo ?? -1).ToString(),
                        (item.ImageQuality??string.Empty).Replace("甲","A").Replace("乙","B").Replace("丙","C").Replace("丁","D"),
                        item.Points??string.Empty,
                        ((item.Orientation_Result??string.Empty) == ("平行")) ? "Parallel" : 
                        (item.Orientation_Result == ("不平行")) ? "Not Parallel" :"",
                        item.Orientation_Points??string.Empty,
                        (item.Orientation_Ratio??0).ToString(),
                        shaperesult,
                        item.Shape_Irre??string.Empty,
                        item.Shape_Lobu??string.Empty,
                        item.Shape_Leaf??string.Empty,
                        item.Shape_Angu??string.Empty,
                        item.Shape_Skin??string.Empty,
                        (item.Edges_Result??string.Empty) == ("清晰或尚清晰") ? "Clear" :
                        (item.Edges_Result) == ("不清晰或欠清晰") ? "Not Clear" :"",
                        item.Edges_Points??string.Empty,
                        echoresult_new,
                        echoresult_m_new,
                        item.Echo_No_Rects??string.Empty,
                        item.Echo_Vlow_Rects??string.Empty,
                        item.Echo_Low_Rects??string.Empty,
                        item.Echo_Median_Rects??string.Empty,
                        item.Echo_High_Rects??string.Empty,
                        calcresult_new,
                        item.Calc_Point1_Rects??string.Empty,
                        item.Calc_Point2_Rects??string.Empty,
                        item.Calc_Point3_Rects??string.Empty,
                        (item.Hype_Halo_Result??string.Empty) == ("有") ? "Yes" : 
                        (item.Hype_Halo_Result) == ("无") ? "No" : "",
                        item.Hype_Halo_Points??string.Empty,
                        pfresult_new ,
                        item.Pf_Enhancement_Points??string.Empty,
                        item.Pf_Shadowing_Points??string.Empty,
                        (item.Las_Result??string.Empty) == ("有") ? "Yes" : 
                        (item.Las_Result) == ("无") ? "No" : "",
                        item.Las_Points??string.Empty,
                        item.Isoecho_Points??string.Empty,
                        (item.DiseaseType??string.Empty) == ("良性") ? "Benign" : 
                        (item.DiseaseType) == ("恶性") ? "Malignant" : "",
                        (item.DiseaseType_r??string.Empty) == ("良性") ? "Benign" : 
                        (item.DiseaseType_r) == ("恶性") ? "Malignant" : "",
                        (item.Havepathology??string.Empty) == ("有") ? "Yes" : 
                        (item.Havepathology) == ("无") ? "No" : "",
                        item.CheckID};
                        // The hyperlink is spliced in only after the array is complete, so the
                        // array is always built in the link-free column order.
                        if (!string.IsNullOrEmpty(timeExtend))
                            arrays = WriteImageHyperLink(timeExtend, item, arrays);
                        // The table has no primary key, so LoadDataRow always appends a new row;
                        // passing true accepts the change immediately.
                        dt.LoadDataRow(arrays, true);

                    }
                    else
                    {
                        //非分析状态
                        string[] arrays = new string[] {
                        item.CheckPart.Split('_')[1],
                        (item.ImageType ?? 0) <= 1 ? "B-Model" : "Doppler",
                        item.ImageName,
                        (item.ImageFingerNo ?? -1).ToString(),
                        item.Points??string.Empty,
                        (item.DiseaseType??string.Empty) == ("良性") ? "Benign" : 
                        (item.DiseaseType) == ("恶性") ? "Malignant" : "",
                        (item.Havepathology??string.Empty) == ("有") ? "Yes" : 
                        (item.Havepathology) == ("无") ? "No" : "",
                        item.CheckID};
                        // The outline-less array above has 8 values matching dt_NoDraw. Points
                        // fills RoI Coordinates, DiseaseType fills Pathology, Havepathology fills
                        // Pathology Report, and CheckID fills No.
                        if (!string.IsNullOrEmpty(timeExtend))
                            arrays = WriteImageHyperLink(timeExtend, item, arrays);
                        dt_NoDraw.LoadDataRow(arrays, true);
                    }
                }

            }
            catch (Exception exp)
            {
                // The exception is logged and swallowed. Execution falls through to the export
                // with whatever rows were loaded.
                _log.Error("ExportResultsBase64(List<CheckResults> results)", exp);
            }

            // A second sheet is written whenever at least one item lacks an outline. If every item
            // lacks one, dt is empty but this branch still runs, so the workbook holds a
            // header-only CheckResults sheet beside RoI_Only. With no outline-less items, the
            // single-sheet overload is used, and it returns null if dt is also empty.
            if (dt_NoDraw.Rows.Count >= 1)
                base64str = ExportExcel(dt, "CheckResults", dt_NoDraw, "RoI_Only");
            else
                base64str = ExportExcel(dt, "CheckResults");

            return base64str;
        }

        /// <summary>
        /// Thyroid layout, second link in the chain. It has the same two-table shape as the breast
        /// method but adds thyroid outline coordinates (Ti_Points), the A/T text, composition and
        /// colloid, and it rounds the edge, shape and extension point strings through GetIntData.
        /// It repeats the null/empty guard so it can also be called directly. Any part other than
        /// thyroid continues to the liver method.
        /// </summary>
        public static string ExportResultsBase64_Thy(List<CheckResults> results, string timeExtend)
        {
            if (results == null || !(results.Count > 0)) return null;
            // Same part-code extraction as in ExportResultsBase64; a CheckPart without '_' throws
            // here before the try.
            string partCode = results[0].CheckPart.Split('_')[1];
            if (partCode != "thyroid")
                return ExportResultsBase64_Liv(results, timeExtend);

            String base64str = null;
            DataTable dt = new DataTable();
            DataTable dt_NoDraw = new DataTable();

            try
            {
                // 29 columns, or 30 with the hyperlink. The array built per item must list values
                // in this order.
                dt.Columns.Add("Parts");
                dt.Columns.Add("Image Type");
                dt.Columns.Add("File Name");
                if (!string.IsNullOrEmpty(timeExtend))
                    dt.Columns.Add("Picture Hyperlink");
                dt.Columns.Add("Finger Print No");
                dt.Columns.Add("Quality Level");
                // Thyroid Coordinates is filled from Ti_Points, and RoI Coordinates from Points,
                // in that order.
                dt.Columns.Add("Thyroid Coordinates");
                dt.Columns.Add("RoI Coordinates");
                dt.Columns.Add("Echogenicity");
                dt.Columns.Add("Anechoic Rects");
                dt.Columns.Add("Very Hypoechoic Rects");
                dt.Columns.Add("Hypoechoic Rects");
                dt.Columns.Add("Isoechoic Rects");
                dt.Columns.Add("Hyperechoic Rects");
                dt.Columns.Add("A/T");
                dt.Columns.Add("Margin");
                dt.Columns.Add("Not Clear Points");
                dt.Columns.Add("Shape");
                dt.Columns.Add("Irregular Points");
                dt.Columns.Add("Thyroid Extension");
                dt.Columns.Add("Extension Points");
                dt.Columns.Add("Calcification");
                dt.Columns.Add("Macrocalcification Rects");
                dt.Columns.Add("Microcalcification Rects");
                dt.Columns.Add("Colloid Rects");
                dt.Columns.Add("Composition");
                dt.Columns.Add("Pathology");
                dt.Columns.Add("Review Result");
                dt.Columns.Add("Pathology Report");
                dt.Columns.Add("No.");

                // The outline-less table has the same 8 or 9 columns as in the breast method.
                dt_NoDraw.Columns.Add("Parts");
                dt_NoDraw.Columns.Add("Image Type");
                dt_NoDraw.Columns.Add("File Name");
                if (!string.IsNullOrEmpty(timeExtend))
                    dt_NoDraw.Columns.Add("Picture Hyperlink");
                dt_NoDraw.Columns.Add("Finger Print No");
                dt_NoDraw.Columns.Add("RoI Coordinates");
                dt_NoDraw.Columns.Add("Pathology");
                dt_NoDraw.Columns.Add("Pathology Report");
                dt_NoDraw.Columns.Add("No.");

                foreach (var item in results)
                {
                    if (!item.NoDrawOutline)
                    {
                        //分析数据

                        string echoresult = item.Echo_Result?? string.Empty;
                        string echoresult_new = string.Empty;
                        // Same echo tagging as breast: comma-joined tags, with 极低 stripped before
                        // the plain hypoechoic test.
                        if (echoresult.Contains("无回声")) echoresult_new += "Anechoic,";
                        if (echoresult.Contains("极低回声")) echoresult_new += "Very Hypoechoic,";
                        if (echoresult.Replace("极低", string.Empty).Contains("低回声")) echoresult_new += "Hypoechoic,";
                        if (echoresult.Contains("等回声")) echoresult_new += "Isoechoic,";
                        if (echoresult.Contains("高回声")) echoresult_new += "Hyperechoic,";
                        echoresult_new = echoresult_new.TrimEnd(',');
                        string calcresult = item.Calc_Result?? string.Empty;
                        string calcresult_new = string.Empty;
                        // Same None/else scheme as breast. Here the extra tag outside the else is
                        // 胶质 (Colloid), so "None,Colloid" is possible.
                        if (calcresult.Contains("无钙化")) calcresult_new = "None,";
                        else
                        {
                            if (calcresult.Contains("粗")) calcresult_new += "Macrocalcifications,";
                            if (calcresult.Contains("微")) calcresult_new += "Microcalcifications,";
                        }
                        if (calcresult.Contains("胶质")) calcresult_new += "Colloid,";
                        calcresult_new = calcresult_new.TrimEnd(',');

                        // Edge and shape use Contains in a fixed order: 不 before 欠 before the
                        // plain word. So 不清晰或欠清晰 becomes Not Clear, 欠清晰 alone becomes Less Clear,
                        // and 清晰 alone becomes Clear. Composition tests 囊实性 before 实性 because 囊实性
                        // contains 实性; 囊性 does not occur inside 囊实性, so mixed text reaches the
                        // second test. Thyroid Extension is Yes when Shape_Result contains 有 and
                        // No otherwise, never empty. A/T copies Aspect_Result untranslated.
                        string[] arrays = new string[] {
                        item.CheckPart.Split('_')[1],
                        (item.ImageType ?? 0) <= 1 ? "B-Model" : "Doppler",
                        item.ImageName,
                        (item.ImageFingerNo ?? -1).ToString(),
                        (item.ImageQuality??string.Empty).Replace("甲","A").Replace("乙","B").Replace("丙","C").Replace("丁","D"),
                        item.Ti_Points??string.Empty,
                        item.Points??string.Empty,
                        echoresult_new,
                        item.Echo_No_Rects??string.Empty,
                        item.Echo_Vlow_Rects??string.Empty,
                        item.Echo_Low_Rects??string.Empty,
                        item.Echo_Median_Rects??string.Empty,
                        item.Echo_High_Rects??string.Empty,
                        item.Aspect_Result??string.Empty,
                        (item.Edges_Result??string.Empty).Contains("不") ? "Not Clear" :
                        (item.Edges_Result??string.Empty).Contains("欠") ? "Less Clear" :
                        (item.Edges_Result??string.Empty).Contains("清晰") ? "Clear" : "",
                        !string.IsNullOrEmpty(item.Edges_Points) ? GetIntData(item.Edges_Points) : string.Empty,
                        (item.Shape_Result??string.Empty).Contains("不") ? "Irregular" :
                        (item.Shape_Result??string.Empty).Contains("欠") ? "Less Regular" :
                        (item.Shape_Result??string.Empty).Contains("规则") ? "Regular" : "",
                        !string.IsNullOrEmpty(item.Shape_Points) ? GetIntData(item.Shape_Points) : string.Empty,
                        (item.Shape_Result??string.Empty).Contains("有") ? "Yes" : "No",
                        !string.IsNullOrEmpty(item.Shape_Extension_Points) ? GetIntData(item.Shape_Extension_Points) : string.Empty,
                        calcresult_new,
                        item.Calc_Point1_Rects??string.Empty,
                        item.Calc_Point2_Rects??string.Empty,
                        item.Calc_Point3_Rects??string.Empty,
                        (item.Comp_Result??string.Empty).Contains("囊性") ? "Cystic or almost completely cystic" :
                        (item.Comp_Result??string.Empty).Contains("囊实性") ? "Mixed cystic and solid" :
                        (item.Comp_Result??string.Empty).Contains("实性") ? "Solid or almost completely solid" :
                        (item.Comp_Result??string.Empty).Contains("海绵状") ? "Spongiform" : "",
                        (item.DiseaseType??string.Empty) == ("良性") ? "Benign" : 
                        (item.DiseaseType) == ("恶性") ? "Malignant" : "",
                        (item.DiseaseType_r??string.Empty) == ("良性") ? "Benign" : 
                        (item.DiseaseType_r) == ("恶性") ? "Malignant" : "",
                        (item.Havepathology??string.Empty) == ("有") ? "Yes" : 
                        (item.Havepathology) == ("无") ? "No" : "",
                        item.CheckID};
                        // Hyperlink insertion at index 3 matches the optional column added after
                        // File Name above.
                        if (!string.IsNullOrEmpty(timeExtend))
                            arrays = WriteImageHyperLink(timeExtend, item, arrays);
                        dt.LoadDataRow(arrays, true);
                    }
                    else
                    {
                        //非分析状态
                        string[] arrays = new string[] {
                        item.CheckPart.Split('_')[1],
                        (item.ImageType ?? 0) <= 1 ? "B-Model" : "Doppler",
                        item.ImageName,
                        (item.ImageFingerNo ?? -1).ToString(),
                        item.Points??string.Empty,
                        (item.DiseaseType??string.Empty) == ("良性") ? "Benign" : 
                        (item.DiseaseType) == ("恶性") ? "Malignant" : "",
                        (item.Havepathology??string.Empty) == ("有") ? "Yes" : 
                        (item.Havepathology) == ("无") ? "No" : "",
                        item.CheckID};
                        if (!string.IsNullOrEmpty(timeExtend))
                            arrays = WriteImageHyperLink(timeExtend, item, arrays);
                        dt_NoDraw.LoadDataRow(arrays, true);
                    }
                }

            }
            catch (Exception exp)
            {
                // Logged and swallowed like the breast method. Rows loaded before the failure are
                // still exported.
                _log.Error("ExportResultsBase64(List<CheckResults> results)", exp);
            }

            // Same one-sheet or two-sheet choice as in the breast method.
            if (dt_NoDraw.Rows.Count >= 1)
                base64str = ExportExcel(dt, "CheckResults", dt_NoDraw, "RoI_Only");
            else
                base64str = ExportExcel(dt, "CheckResults");

            return base64str;
        }

        /// <summary>
        /// Returns a new array one element longer, with "file:" plus the image folder inserted at
        /// index 3. For example, [part, type, name, finger, …] becomes [part, type, name,
        /// "file:"+folder, finger, …]. Index 3 matches the Picture Hyperlink column in every table
        /// here, since each puts it right after Parts, Image Type and File Name. The "file:" prefix
        /// is the marker ExportExcel looks for when it creates cell hyperlinks. The caller's array
        /// is left as it was.
        /// </summary>
        public static string[] WriteImageHyperLink(string timeExtend, CheckResults item, string[] arrays)
        {
            //图片路径
            string imagePath = ExportImgService.GetImageFolder(timeExtend, item);
            //合并数据
            List<string> strs = arrays.ToList();
            // Insert shifts every later value one place right, which lines the rest of the row up
            // with the columns after Picture Hyperlink.
            strs.Insert(3, "file:"+imagePath);
            return strs.ToArray();
        }

        /// <summary>
        /// Kidney layout, the last link in the chain, reached from the bladder method. Any part
        /// other than kidney returns null here, which is what ExportResultsBase64 ends up returning
        /// for an unrecognised part code.
        /// </summary>
        public static string ExportResultsBase64_Kidney(List<CheckResults> results, string timeExtend)
        {
            if (results == null || !(results.Count > 0)) return null;
            string partCode = results[0].CheckPart.Split('_')[1];
            // End of the chain: an unknown part produces no workbook at all rather than a generic
            // sheet.
            if (partCode != "kidney")
                return null;

            String base64str = null;
            DataTable dt = new DataTable();
            DataTable dt_NoDraw = new DataTable();

            try
            {
                // 37 columns, or 38 with the hyperlink. The infos list below must add exactly one
                // value per column, in this order.
                dt.Columns.Add("Parts");
                dt.Columns.Add("Image Type");
                dt.Columns.Add("File Name");
                if (!string.IsNullOrEmpty(timeExtend))
                    dt.Columns.Add("Picture Hyperlink");
                dt.Columns.Add("Finger Print No");
                dt.Columns.Add("Quality Level");
                dt.Columns.Add("RoI Coordinates");
                dt.Columns.Add("Position");
                dt.Columns.Add("Position Points");
                dt.Columns.Add("Edges");
                dt.Columns.Add("Not Clear Points");
                dt.Columns.Add("Shape");
                dt.Columns.Add("Irregular Points");
                dt.Columns.Add("Convexity");
                dt.Columns.Add("Convexity Points");
                dt.Columns.Add("Extrusion");
                dt.Columns.Add("Extrusion Points");
                dt.Columns.Add("Echogenicity");
                dt.Columns.Add("Anechoic Rects");
                dt.Columns.Add("Very Hypoechoic Rects");
                dt.Columns.Add("Hypoechoic Rects");
                dt.Columns.Add("Isoechoic Rects");
                dt.Columns.Add("Hyperechoic Rects");
                dt.Columns.Add("Homogeneity");
                dt.Columns.Add("Cystic Change");
                dt.Columns.Add("Cystic Change Points");
                dt.Columns.Add("Calc");
                dt.Columns.Add("Calc Points");
                dt.Columns.Add("Renal Capsule");
                dt.Columns.Add("Renal Capsule Points");
                dt.Columns.Add("Renal Sinus Deformation");
                dt.Columns.Add("Renal Sinus Deformation Points");
                dt.Columns.Add("Renal Sinus Separation");
                dt.Columns.Add("Renal Sinus Separation Points");
                dt.Columns.Add("Pathology");
                dt.Columns.Add("Review Result");
                dt.Columns.Add("Pathology Report");
                dt.Columns.Add("No.");

                dt_NoDraw.Columns.Add("Parts");
                dt_NoDraw.Columns.Add("Image Type");
                dt_NoDraw.Columns.Add("File Name");
                if (!string.IsNullOrEmpty(timeExtend))
                    dt_NoDraw.Columns.Add("Picture Hyperlink");
                dt_NoDraw.Columns.Add("Finger Print No");
                dt_NoDraw.Columns.Add("RoI Coordinates");
                dt_NoDraw.Columns.Add("Pathology");
                dt_NoDraw.Columns.Add("Pathology Report");
                dt_NoDraw.Columns.Add("No.");

                foreach (var item in results)
                {
                    if (!item.NoDrawOutline)
                    {
                        //分析数据

                        string echoresult = item.Echo_Result?? string.Empty;
                        string echoresult_new = string.Empty;
                        // Same comma-joined echo tagging as the other parts.
                        if (echoresult.Contains("无回声")) echoresult_new += "Anechoic,";
                        if (echoresult.Contains("极低回声")) echoresult_new += "Very Hypoechoic,";
                        if (echoresult.Replace("极低", string.Empty).Contains("低回声")) echoresult_new += "Hypoechoic,";
                        if (echoresult.Contains("等回声")) echoresult_new += "Isoechoic,";
                        if (echoresult.Contains("高回声")) echoresult_new += "Hyperechoic,";
                        echoresult_new = echoresult_new.TrimEnd(',');

                        // Values are collected in a list, and each Add corresponds to the next dt
                        // column. Keep additions and column definitions in step when changing
                        // either.
                        List<string> infos = new List<string>();
                        infos.Add(item.CheckPart.Split('_')[1]);
                        infos.Add((item.ImageType ?? 0) <= 1 ? "B-Model" : "Doppler");
                        infos.Add(item.ImageName);
                        infos.Add((item.ImageFingerNo ?? -1).ToString());
                        // Quality letters come from per-character replacement, so text such as
                        // "甲级" becomes "A级"; only the four grade characters change.
                        infos.Add((item.ImageQuality??string.Empty).Replace("甲","A").Replace("乙","B").Replace("丙","C").Replace("丁","D"));
                        infos.Add(item.Points??string.Empty);
                        
                        // Position is matched as literal substrings, including the curly quote
                        // marks and, for the sinus case, the space before the quote. Any other
                        // wording leaves the cell empty.
                        infos.Add((item.Position_result?? string.Empty).Contains("位于“皮髓质”") ? "CortexMedulla" :
                        (item.Position_result?? string.Empty).Contains("位于 “肾窦”") ? "RenalSinus" : "");
                        infos.Add(item.Position_points??string.Empty);
                        // Kidney edges and shape use exact equality with the bare words 清晰 / 不清晰
                        // and 规则 / 不规则, unlike the combined phrases in the breast layout.
                        infos.Add((item.Edges_Result??string.Empty) == ("清晰") ? "Clear" : (item.Edges_Result) == ("不清晰") ? "Not Clear" : "");
                        infos.Add(item.Edges_Points??string.Empty);
                        infos.Add((item.Shape_Result??string.Empty) == ("规则") ? "Regular" : (item.Shape_Result) == ("不规则") ? "Irregular" : "");
                        infos.Add(item.Shape_Points??string.Empty);
    
                        // Presence fields map 有 to Yes and 无 to No by Contains, tested in that
                        // order, so text containing both characters reads Yes. Null or other text
                        // gives an empty cell.
                        infos.Add((item.Convexity_result?? string.Empty).Contains("有") ? "Yes" :
                        (item.Convexity_result?? string.Empty).Contains("无") ? "No" : "");
                        infos.Add(item.Convexity_points??string.Empty);
                        infos.Add((item.Extrusion_result?? string.Empty).Contains("有") ? "Yes" :
                        (item.Extrusion_result?? string.Empty).Contains("无") ? "No" : "");
                        infos.Add(item.Extrusion_points??string.Empty);
                        infos.Add(echoresult_new);
                        infos.Add(item.Echo_No_Rects??string.Empty);
                        infos.Add(item.Echo_Vlow_Rects??string.Empty);
                        infos.Add(item.Echo_Low_Rects??string.Empty);
                        infos.Add(item.Echo_Median_Rects??string.Empty);
                        infos.Add(item.Echo_High_Rects??string.Empty);
                        // Homogeneity is an exact match: 均质 gives Homogeneous and 非均质 gives
                        // Heterogeneous.
                        infos.Add((item.Homogeneity??string.Empty) == "均质" ? "Homogeneous" : item.Homogeneity == "非均质" ? "Heterogeneous" : "");
                        infos.Add((item.Cystic_change_result?? string.Empty).Contains("有") ? "Yes" :
                        (item.Cystic_change_result?? string.Empty).Contains("无") ? "No" : "");
                        infos.Add(item.Cystic_change_points??string.Empty);
                        // For kidney, Calc is a presence flag, and its points come from the single
                        // Calc_Point field rather than the three rect fields used by other parts.
                        infos.Add((item.Calc_Result?? string.Empty).Contains("有") ? "Yes" :
                        (item.Calc_Result?? string.Empty).Contains("无") ? "No" : "");
                        infos.Add(item.Calc_Point??string.Empty);
                        // Capsule integrity is an exact match: 无中断 gives Continuity and 有中断 gives
                        // Discontinuity.
                        infos.Add((item.Renal_capsule_result?? string.Empty) == "无中断" ? "Continuity" : item.Renal_capsule_result == "有中断" ? "Discontinuity" : "");
                        infos.Add(item.Renal_capsule_points??string.Empty);
                        infos.Add((item.Renal_sinus_deformation_result?? string.Empty).Contains("有") ? "Yes" :
                        (item.Renal_sinus_deformation_result?? string.Empty).Contains("无") ? "No" : "");
                        infos.Add(item.Renal_sinus_deformation_points??string.Empty);
                        infos.Add((item.Renal_sinus_separation_result?? string.Empty).Contains("有") ? "Yes" :
                        (item.Renal_sinus_separation_result?? string.Empty).Contains("无") ? "No" : "");
                        infos.Add(item.Renal_sinus_separation_points??string.Empty);
                        // Pathology also accepts 建议穿刺, written as Puncture. The review result
                        // DiseaseType_r only maps to Benign or Malignant.
                        infos.Add((item.DiseaseType??string.Empty) == ("良性") ? "Benign" : 
                        (item.DiseaseType) == ("恶性") ? "Malignant" : (item.DiseaseType) == ("建议穿刺") ? "Puncture" : "");
                        infos.Add((item.DiseaseType_r??string.Empty) == ("良性") ? "Benign" : 
                        (item.DiseaseType_r) == ("恶性") ? "Malignant" : "");
                         infos.Add((item.Havepathology??string.Empty) == ("有") ? "Yes" : 
                        (item.Havepathology) == ("无") ? "No" : "");
                        infos.Add(item.CheckID);
                        // The list becomes the row array. If a hyperlink is needed, it is inserted
                        // into this array afterwards.
                        var arrays = infos.ToArray();
                        if (!string.IsNullOrEmpty(timeExtend))
                            arrays = WriteImageHyperLink(timeExtend, item, arrays);
                        dt.LoadDataRow(arrays, true);
                    }
                    else
                    {
                        //非分析状态
                        string[] arrays = new string[] {
                        item.CheckPart.Split('_')[1],
                        (item.ImageType ?? 0) <= 1 ? "B-Model" : "Doppler",
                        item.ImageName,
                        (item.ImageFingerNo ?? -1).ToString(),
                        item.Points??string.Empty,
                        (item.DiseaseType??string.Empty) == ("良性") ? "Benign" : 
                        (item.DiseaseType) == ("恶性") ? "Malignant" : "",
                        (item.Havepathology??string.Empty) == ("有") ? "Yes" : 
                        (item.Havepathology) == ("无") ? "No" : "",
                        item.CheckID};
                        if (!string.IsNullOrEmpty(timeExtend))
                            arrays = WriteImageHyperLink(timeExtend, item, arrays);
                        // The outline-less row uses the common 8-value layout; here DiseaseType
                        // maps only to Benign or Malignant.
                        dt_NoDraw.LoadDataRow(arrays, true);
                    }
                }

            }
            catch (Exception exp)
            {
                _log.Error("ExportResultsBase64(List<CheckResults> results)", exp);
            }

            // Same one-sheet or two-sheet choice as the other part methods.
            if (dt_NoDraw.Rows.Count >= 1)
                base64str = ExportExcel(dt, "CheckResults", dt_NoDraw, "RoI_Only");
            else
                base64str = ExportExcel(dt, "CheckResults");

            return base64str;
        }

        /// <summary>
        /// Liver layout, third link in the chain. It translates lobe position, cystic change and
        /// four presence findings (capsule, halo, mass fusion, vascular compression), each followed
        /// by its points string. Parts other than liver continue to the lymph method.
        /// </summary>
        public static string ExportResultsBase64_Liv(List<CheckResults> results, string timeExtend)
        {
            if (results == null || !(results.Count > 0)) return null;
            string partCode = results[0].CheckPart.Split('_')[1];
            if (partCode != "liver")
                return ExportResultsBase64_Lym(results, timeExtend);

            String base64str = null;
            DataTable dt = new DataTable();
            DataTable dt_NoDraw = new DataTable();

            try
            {
                // 31 columns, or 32 with the hyperlink, matched one-to-one by the infos list
                // below.
                dt.Columns.Add("Parts");
                dt.Columns.Add("Image Type");
                dt.Columns.Add("File Name");
                if (!string.IsNullOrEmpty(timeExtend))
                    dt.Columns.Add("Picture Hyperlink");
                dt.Columns.Add("Finger Print No");
                dt.Columns.Add("Quality Level");
                dt.Columns.Add("RoI Coordinates");
                dt.Columns.Add("Position");
                dt.Columns.Add("Edges");
                dt.Columns.Add("Not Clear Points");
                dt.Columns.Add("Shape");
                dt.Columns.Add("Irregular Points");
                dt.Columns.Add("Echogenicity");
                dt.Columns.Add("Anechoic Rects");
                dt.Columns.Add("Very Hypoechoic Rects");
                dt.Columns.Add("Hypoechoic Rects");
                dt.Columns.Add("Isoechoic Rects");
                dt.Columns.Add("Hyperechoic Rects");
                dt.Columns.Add("Cystic Change");
                dt.Columns.Add("Cystic Change Points");
                dt.Columns.Add("Hepatic Capsule");
                dt.Columns.Add("Hepatic Capsule Points");
                dt.Columns.Add("Sound Halo");
                dt.Columns.Add("Sound Halo Points");
                dt.Columns.Add("Mass Fusion");
                dt.Columns.Add("Mass Fusion Points");
                dt.Columns.Add("Peritumoral Vascular Compression");
                dt.Columns.Add("Peritumoral Vascular Compression Points");
                dt.Columns.Add("Pathology");
                dt.Columns.Add("Review Result");
                dt.Columns.Add("Pathology Report");
                dt.Columns.Add("No.");

                dt_NoDraw.Columns.Add("Parts");
                dt_NoDraw.Columns.Add("Image Type");
                dt_NoDraw.Columns.Add("File Name");
                if (!string.IsNullOrEmpty(timeExtend))
                    dt_NoDraw.Columns.Add("Picture Hyperlink");
                dt_NoDraw.Columns.Add("Finger Print No");
                dt_NoDraw.Columns.Add("RoI Coordinates");
                dt_NoDraw.Columns.Add("Pathology");
                dt_NoDraw.Columns.Add("Pathology Report");
                dt_NoDraw.Columns.Add("No.");

                foreach (var item in results)
                {
                    if (!item.NoDrawOutline)
                    {
                        //分析数据

                        string position_result = item.Position_result?? string.Empty;
                        string position_result_new = string.Empty;
                        if (position_result.Contains("右肝")) position_result_new += "Right liver;";
                        if (position_result.Contains("左肝")) position_result_new += "Left liver;";
                        if (position_result.Contains("右前叶")) position_result_new += "Right anterior lobe;";
                        if (position_result.Contains("右后叶")) position_result_new += "Right posterior lobe;";
                        if (position_result.Contains("左内叶")) position_result_new += "Left inner lobe;";
                        if (position_result.Contains("左外叶")) position_result_new += "Left lateral lobe;";
                        if (position_result.Contains("无法辨认")) position_result_new += "Unrecognizable;";
                        position_result_new = position_result_new.TrimEnd(';');
                        string quantity_result = item.Quantity_result?? string.Empty;
                        string quantity_result_new = string.Empty;
                        if (quantity_result.Contains("一个")) quantity_result_new = "One";
                        if (quantity_result.Contains("两个")) quantity_result_new = "Two";
                        if (quantity_result.Contains("三个及以上")) quantity_result_new = "Multiple";
                        // Overlapping phrases are masked before the shorter test: 实性为主 and 囊性为主
                        // are removed before looking for 实性 and 囊性, and 非均质 before 均质. Tracing
                        // "实性为主,非均质" gives "Heterogeneous;Reality oriented". 囊实性 still contains
                        // 实性, so it gives "Reality;Cystic solid". Tags are semicolon-joined in the
                        // order of the checks, not the order in the text.
                        string cystic_change_result = item.Cystic_change_result?? string.Empty;
                        string cystic_change_result_new = string.Empty;
                        if (cystic_change_result.Replace("实性为主", string.Empty).Contains("实性")) cystic_change_result_new += "Reality;";
                        if (cystic_change_result.Contains("混合型")) cystic_change_result_new += "Mixed type;";
                        if (cystic_change_result.Replace("囊性为主", string.Empty).Contains("囊性")) cystic_change_result_new += "Cystic;";
                        if (cystic_change_result.Replace("非均质", string.Empty).Contains("均质")) cystic_change_result_new += "Homogeneous;";
                        if (cystic_change_result.Contains("非均质")) cystic_change_result_new += "Heterogeneous;";
                        if (cystic_change_result.Contains("实性为主")) cystic_change_result_new += "Reality oriented;";
                        if (cystic_change_result.Contains("囊性为主")) cystic_change_result_new += "Mainly cystic;";
                        if (cystic_change_result.Contains("囊实性")) cystic_change_result_new += "Cystic solid;";
                        cystic_change_result_new = cystic_change_result_new.TrimEnd(';');

                        // Same comma-joined echo tagging as the other parts.
                        string echoresult = item.Echo_Result?? string.Empty;
                        string echoresult_new = string.Empty;
                        if (echoresult.Contains("无回声")) echoresult_new += "Anechoic,";
                        if (echoresult.Contains("极低回声")) echoresult_new += "Very Hypoechoic,";
                        if (echoresult.Replace("极低", string.Empty).Contains("低回声")) echoresult_new += "Hypoechoic,";
                        if (echoresult.Contains("等回声")) echoresult_new += "Isoechoic,";
                        if (echoresult.Contains("高回声")) echoresult_new += "Hyperechoic,";
                        echoresult_new = echoresult_new.TrimEnd(',');

                        // Row values in dt column order. Position is the translated lobe list
                        // built above.
                        List<string> infos = new List<string>();
                        infos.Add(item.CheckPart.Split('_')[1]);
                        infos.Add((item.ImageType ?? 0) <= 1 ? "B-Model" : "Doppler");
                        infos.Add(item.ImageName);
                        infos.Add((item.ImageFingerNo ?? -1).ToString());
                        infos.Add((item.ImageQuality??string.Empty).Replace("甲","A").Replace("乙","B").Replace("丙","C").Replace("丁","D"));
                        infos.Add(item.Points??string.Empty);

                        infos.Add(position_result_new);
                        // Edges and shape use exact equality with the bare words, as in the kidney
                        // layout.
                        infos.Add((item.Edges_Result??string.Empty) == ("清晰") ? "Clear" : (item.Edges_Result) == ("不清晰") ? "Not Clear" : "");
                        infos.Add(item.Edges_Points??string.Empty);
                        infos.Add((item.Shape_Result??string.Empty) == ("规则") ? "Regular" : (item.Shape_Result) == ("不规则") ? "Irregular" : "");
                        infos.Add(item.Shape_Points??string.Empty);
                        infos.Add(echoresult_new);
                        infos.Add(item.Echo_No_Rects??string.Empty);
                        infos.Add(item.Echo_Vlow_Rects??string.Empty);
                        infos.Add(item.Echo_Low_Rects??string.Empty);
                        infos.Add(item.Echo_Median_Rects??string.Empty);
                        infos.Add(item.Echo_High_Rects??string.Empty);
                        infos.Add(cystic_change_result_new);
                        infos.Add(item.Cystic_change_points??string.Empty);
                        // The four liver presence findings use the same Contains order, 有 before
                        // 无, so text containing both characters reads Yes.
                        infos.Add((item.Hepatic_capsule_result?? string.Empty).Contains("有") ? "Yes" :
                        (item.Hepatic_capsule_result?? string.Empty).Contains("无") ? "No" : "");
                        infos.Add(item.Hepatic_capsule_points??string.Empty);
                        infos.Add((item.Sound_halo_result?? string.Empty).Contains("有") ? "Yes" :
                        (item.Sound_halo_result?? string.Empty).Contains("无") ? "No" : "");
                        infos.Add(item.Sound_halo_points??string.Empty);
                        infos.Add((item.Mass_fusion_result?? string.Empty).Contains("有") ? "Yes" :
                        (item.Mass_fusion_result?? string.Empty).Contains("无") ? "No" : "");
                        infos.Add(item.Mass_fusion_points??string.Empty);
                        infos.Add((item.Pre_vas_compression_result?? string.Empty).Contains("有") ? "Yes" :
                        (item.Pre_vas_compression_result?? string.Empty).Contains("无") ? "No" : "");
                        infos.Add(item.Pre_vas_compression_points??string.Empty);
                        // Pathology accepts the Puncture case; the review result does not.
                        infos.Add((item.DiseaseType??string.Empty) == ("良性") ? "Benign" : 
                        (item.DiseaseType) == ("恶性") ? "Malignant" : (item.DiseaseType) == ("建议穿刺") ? "Puncture" : "");
                        infos.Add((item.DiseaseType_r??string.Empty) == ("良性") ? "Benign" : 
                        (item.DiseaseType_r) == ("恶性") ? "Malignant" : "");
                        infos.Add((item.Havepathology??string.Empty) == ("有") ? "Yes" : 
                        (item.Havepathology) == ("无") ? "No" : "");
                        infos.Add(item.CheckID);
                        // The array is built from the list and then widened by the hyperlink if
                        // timeExtend is set.
                        var arrays = infos.ToArray();
                        if (!string.IsNullOrEmpty(timeExtend))
                            arrays = WriteImageHyperLink(timeExtend, item, arrays);
                        dt.LoadDataRow(arrays, true);

                    }
                    else
                    {
                        //非分析状态
                        string[] arrays = new string[] {
                        item.CheckPart.Split('_')[1],
                        (item.ImageType ?? 0) <= 1 ? "B-Model" : "Doppler",
                        item.ImageName,
                        (item.ImageFingerNo ?? -1).ToString(),
                        item.Points??string.Empty,
                        (item.DiseaseType??string.Empty) == ("良性") ? "Benign" : 
                        (item.DiseaseType) == ("恶性") ? "Malignant" : "",
                        (item.Havepathology??string.Empty) == ("有") ? "Yes" : 
                        (item.Havepathology) == ("无") ? "No" : "",
                        item.CheckID};
                        // The outline-less row here has no Puncture case for DiseaseType.
                        if (!string.IsNullOrEmpty(timeExtend))
                            arrays = WriteImageHyperLink(timeExtend, item, arrays);
                        dt_NoDraw.LoadDataRow(arrays, true);
                    }
                }

            }
            catch (Exception exp)
            {
                _log.Error("ExportResultsBase64(List<CheckResults> results)", exp);
            }

            // Same one-sheet or two-sheet choice as the other part methods.
            if (dt_NoDraw.Rows.Count >= 1)
                base64str = ExportExcel(dt, "CheckResults", dt_NoDraw, "RoI_Only");
            else
                base64str = ExportExcel(dt, "CheckResults");

            return base64str;
        }

        /// <summary>
        /// Lymph node layout shared by lymph and axllymph. The two differ only by the Area column,
        /// which lymph alone gets. Other parts continue to the bladder method.
        /// </summary>
        public static string ExportResultsBase64_Lym(List<CheckResults> results, string timeExtend)
        {
            if (results == null || !(results.Count > 0)) return null;
            string partCode = results[0].CheckPart.Split('_')[1];
            // Two part codes share this layout, so both must be listed here for either to stop the
            // chain.
            if (partCode != "lymph" && partCode != "axllymph")
                return ExportResultsBase64_Blad(results, timeExtend);

            String base64str = null;
            DataTable dt = new DataTable();
            DataTable dt_NoDraw = new DataTable();

            try
            {
                // 28 columns for axllymph and 29 for lymph, plus one more for the hyperlink.
                dt.Columns.Add("Parts");
                dt.Columns.Add("Image Type");
                dt.Columns.Add("File Name");
                if (!string.IsNullOrEmpty(timeExtend))
                    dt.Columns.Add("Picture Hyperlink");
                dt.Columns.Add("Finger Print No");
                dt.Columns.Add("Quality Level");
                dt.Columns.Add("RoI Coordinates");
                dt.Columns.Add("Aspect");
                dt.Columns.Add("Aspect Points");
                dt.Columns.Add("Aspect Ratio");
                dt.Columns.Add("Edges");
                dt.Columns.Add("Not Clear Points");
                dt.Columns.Add("Shape");
                dt.Columns.Add("Irregular Points");
                dt.Columns.Add("Calcification");
                dt.Columns.Add("Calcification Rects");
                dt.Columns.Add("Echogenicity");
                dt.Columns.Add("Echogenicity Main");
                dt.Columns.Add("Anechoic Rects");
                dt.Columns.Add("Very Hypoechoic Rects");
                dt.Columns.Add("Hypoechoic Rects");
                dt.Columns.Add("Isoechoic Rects");
                dt.Columns.Add("Hyperechoic Rects");
                dt.Columns.Add("Lymphatic Hilus");
                dt.Columns.Add("Lymphatic Hilus Points");
                // The Area column depends on results[0] only. The row builder below repeats the
                // same test on results[0] rather than on each item, so every row keeps the column
                // count even in a mixed list.
                if (results[0].CheckPart.Split('_')[1] == "lymph")
                {
                    dt.Columns.Add("Area");
                }
                dt.Columns.Add("Pathology");
                dt.Columns.Add("Review Result");
                dt.Columns.Add("Pathology Report");
                dt.Columns.Add("No.");

                dt_NoDraw.Columns.Add("Parts");
                dt_NoDraw.Columns.Add("Image Type");
                dt_NoDraw.Columns.Add("File Name");
                if (!string.IsNullOrEmpty(timeExtend))
                    dt_NoDraw.Columns.Add("Picture Hyperlink");
                dt_NoDraw.Columns.Add("Finger Print No");
                dt_NoDraw.Columns.Add("RoI Coordinates");
                dt_NoDraw.Columns.Add("Pathology");
                dt_NoDraw.Columns.Add("Pathology Report");
                dt_NoDraw.Columns.Add("No.");

                foreach (var item in results)
                {
                    if (!item.NoDrawOutline)
                    {
                        //分析数据

                        string echoresult = item.Echo_Result?? string.Empty;
                        string echoresult_new = string.Empty;
                        // Same comma-joined echo tagging as the other parts.
                        if (echoresult.Contains("无回声")) echoresult_new += "Anechoic,";
                        if (echoresult.Contains("极低回声")) echoresult_new += "Very Hypoechoic,";
                        if (echoresult.Replace("极低", string.Empty).Contains("低回声")) echoresult_new += "Hypoechoic,";
                        if (echoresult.Contains("等回声")) echoresult_new += "Isoechoic,";
                        if (echoresult.Contains("高回声")) echoresult_new += "Hyperechoic,";
                        echoresult_new = echoresult_new.TrimEnd(',');
                        // Main echo keeps one label, and the last matching check wins, as in the
                        // breast layout.
                        string echoresult_m = item.Echo_Main?? string.Empty;
                        string echoresult_m_new =string.Empty;
                        if (echoresult_m.Contains("无回声")) echoresult_m_new = "Anechoic";
                        if (echoresult_m.Contains("极低回声")) echoresult_m_new = "Very Hypoechoic";
                        if (echoresult_m.Replace("极低", string.Empty).Contains("低回声")) echoresult_m_new = "Hypoechoic";
                        if (echoresult_m.Contains("等回声")) echoresult_m_new = "Isoechoic";
                        if (echoresult_m.Contains("高回声")) echoresult_m_new = "Hyperechoic";
                        // Hilus status is a single label with last-match-wins. Text containing 正常
                        // and 偏心 gives Eccentricity.
                        string lyRes = item.Lym_Hilus_Result?? string.Empty;
                        string lyRes_new = string.Empty;
                        if (lyRes.Contains("正常")) lyRes_new = "Normal";
                        if (lyRes.Contains("消失")) lyRes_new = "Disappear";
                        if (lyRes.Contains("偏心")) lyRes_new = "Eccentricity";
                        string area_new = string.Empty;
                        // area must equal one of the listed zone names exactly. Unknown text, or
                        // null (which matches no case), leaves area_new empty.
                        switch (item.area)
                        {
                            case "1或2区": area_new="Zone 1 or 2";break;
                            case "2或3区": area_new="Zone 2 or 3";break;
                            case "4区": area_new="Zone 4";break;
                            case "5区": area_new="Zone 5";break;
                            case "6区": area_new="Zone 6";break;
                            case "颈后部":area_new="Posterior cervical region";break;
                        }

                        List<string> infos = new List<string>();
                        infos.Add(item.CheckPart.Split('_')[1]);
                        infos.Add((item.ImageType ?? 0) <= 1 ? "B-Model" : "Doppler");
                        infos.Add(item.ImageName);
                        infos.Add((item.ImageFingerNo ?? -1).ToString());
                        infos.Add((item.ImageQuality??string.Empty).Replace("甲","A").Replace("乙","B").Replace("丙","C").Replace("丁","D"));
                        infos.Add(item.Points??string.Empty);
                        // Aspect text and points pass through untranslated. A missing Aspect_Ratio
                        // is written as "0".
                        infos.Add(item.Aspect_Result??string.Empty);
                        infos.Add(item.Aspect_Points??string.Empty);
                        infos.Add((item.Aspect_Ratio??0).ToString());
                        // Edges and shape use exact equality with the combined phrases, the same
                        // wording as the breast layout.
                        infos.Add((item.Edges_Result??string.Empty) == ("清晰或尚清晰") ? "Clear" :
                        (item.Edges_Result) == ("不清晰或欠清晰") ? "Not Clear" :"");
                        infos.Add(item.Edges_Points??string.Empty);
                        infos.Add((item.Shape_Result??string.Empty) == ("规则或尚规则") ? "Regular" :
                        (item.Shape_Result) == ("不规则或欠规则") ? "Irregular" :"");
                        infos.Add(item.Shape_Points??string.Empty);
                        // Calcification is Yes or No on exact 有钙化 / 无钙化 and has a single rect
                        // field, Calc_Point_Rects.
                        infos.Add((item.Calc_Result??string.Empty) == ("有钙化") ? "Yes" :
                        (item.Calc_Result) == ("无钙化") ? "No" : "");
                        infos.Add(item.Calc_Point_Rects??string.Empty);
                        infos.Add(echoresult_new);
                        infos.Add(echoresult_m_new);
                        infos.Add(item.Echo_No_Rects??string.Empty);
                        infos.Add(item.Echo_Vlow_Rects??string.Empty);
                        infos.Add(item.Echo_Low_Rects??string.Empty);
                        infos.Add(item.Echo_Median_Rects??string.Empty);
                        infos.Add(item.Echo_High_Rects??string.Empty);
                        infos.Add(lyRes_new);
                        infos.Add(item.Lym_Hilus_Points??string.Empty);
                        // Same results[0] test as the column setup, which keeps Area present or
                        // absent in every row together with its column.
                        if (results[0].CheckPart.Split('_')[1] == "lymph")
                        {
                            infos.Add(area_new);
                        }
                        // Pathology maps 建议穿刺 to Puncture. The review column stays
                        // Benign/Malignant only.
                        infos.Add((item.DiseaseType??string.Empty) == ("良性") ? "Benign" : 
                        (item.DiseaseType) == ("恶性") ? "Malignant" : (item.DiseaseType) == ("建议穿刺") ? "Puncture" : "");
                        infos.Add((item.DiseaseType_r??string.Empty) == ("良性") ? "Benign" : 
                        (item.DiseaseType_r) == ("恶性") ? "Malignant" : "");
                        infos.Add((item.Havepathology??string.Empty) == ("有") ? "Yes" : 
                        (item.Havepathology) == ("无") ? "No" : "");
                        infos.Add(item.CheckID);

                        var arrays = infos.ToArray();
                        if (!string.IsNullOrEmpty(timeExtend))
                            arrays = WriteImageHyperLink(timeExtend, item, arrays);
                        dt.LoadDataRow(arrays, true);

                    }
                    else
                    {
                        //非分析状态
                        string[] arrays = new string[] {
                        item.CheckPart.Split('_')[1],
                        (item.ImageType ?? 0) <= 1 ? "B-Model" : "Doppler",
                        item.ImageName,
                        (item.ImageFingerNo ?? -1).ToString(),
                        item.Points??string.Empty,
                        (item.DiseaseType??string.Empty) == ("良性") ? "Benign" : 
                        (item.DiseaseType) == ("恶性") ? "Malignant" : (item.DiseaseType) == ("建议穿刺") ? "Puncture" : "",
                        (item.Havepathology??string.Empty) == ("有") ? "Yes" : 
                        (item.Havepathology) == ("无") ? "No" : "",
                        item.CheckID};
                        // The outline-less row here also maps 建议穿刺 to Puncture, like the analysed
                        // row.
                        if (!string.IsNullOrEmpty(timeExtend))
                            arrays = WriteImageHyperLink(timeExtend, item, arrays);
                        dt_NoDraw.LoadDataRow(arrays, true);
                    }
                }

            }
            catch (Exception exp)
            {
                _log.Error("ExportResultsBase64(List<CheckResults> results)", exp);
            }

            // Same one-sheet or two-sheet choice as the other part methods.
            if (dt_NoDraw.Rows.Count >= 1)
                base64str = ExportExcel(dt, "CheckResults", dt_NoDraw, "RoI_Only");
            else
                base64str = ExportExcel(dt, "CheckResults");

            return base64str;
        }

        /// <summary>
        /// Bladder layout, fifth link in the chain. It covers position relative to the triangle
        /// area, surface shape tags, calcification or stones, echo, the basal attachment and two
        /// wall findings. Any part other than bladder continues to the kidney method, the last
        /// link.
        /// </summary>
        public static string ExportResultsBase64_Blad(List<CheckResults> results, string timeExtend)
        {
            if (results == null || !(results.Count > 0)) return null;
            string partCode = results[0].CheckPart.Split('_')[1];
            if (partCode != "bladder")
                return ExportResultsBase64_Kidney(results, timeExtend);

            String base64str = null;
            DataTable dt = new DataTable();
            DataTable dt_NoDraw = new DataTable();

            try
            {
                // 36 columns, or 37 with the hyperlink. The infos list below must follow this
                // order.
                dt.Columns.Add("Parts");
                dt.Columns.Add("Image Type");
                dt.Columns.Add("File Name");
                if (!string.IsNullOrEmpty(timeExtend))
                    dt.Columns.Add("Picture Hyperlink");
                dt.Columns.Add("Finger Print No");
                dt.Columns.Add("Quality Level");
                dt.Columns.Add("RoI Coordinates");
                dt.Columns.Add("Position");
                dt.Columns.Add("Triangle Points");
                dt.Columns.Add("Triangle");
                dt.Columns.Add("Edges");
                dt.Columns.Add("Not Clear Points");
                dt.Columns.Add("Shape");
                dt.Columns.Add("Papillary Points");
                dt.Columns.Add("Nodular Points");
                dt.Columns.Add("Cauliflower Points");
                dt.Columns.Add("Diffuse Points");
                dt.Columns.Add("Tumor Surface");
                dt.Columns.Add("Macrocalcification Rects");
                dt.Columns.Add("Microcalcification Rects");
                dt.Columns.Add("Stone Rects");
                dt.Columns.Add("Echogenicity");
                dt.Columns.Add("Echogenicity Main");
                dt.Columns.Add("Homogeneity");
                dt.Columns.Add("Hypoechoic Rects");
                dt.Columns.Add("Isoechoic Rects");
                dt.Columns.Add("Hyperechoic Rects");
                dt.Columns.Add("Basal Part");
                dt.Columns.Add("Basal Part Points");
                dt.Columns.Add("Blad Wall Layer");
                dt.Columns.Add("Blad Wall Layer Points");
                dt.Columns.Add("Blad Wall Continuity");
                dt.Columns.Add("Blad Wall Continuity Points");
                dt.Columns.Add("Pathology");
                dt.Columns.Add("Review Result");
                dt.Columns.Add("Pathology Report");
                dt.Columns.Add("No.");

                dt_NoDraw.Columns.Add("Parts");
                dt_NoDraw.Columns.Add("Image Type");
                dt_NoDraw.Columns.Add("File Name");
                if (!string.IsNullOrEmpty(timeExtend))
                    dt_NoDraw.Columns.Add("Picture Hyperlink");
                dt_NoDraw.Columns.Add("Finger Print No");
                dt_NoDraw.Columns.Add("RoI Coordinates");
                dt_NoDraw.Columns.Add("Pathology");
                dt_NoDraw.Columns.Add("Pathology Report");
                dt_NoDraw.Columns.Add("No.");

                foreach (var item in results)
                {
                    if (!item.NoDrawOutline)
                    {
                        //分析数据
                        string shaperesult = string.Empty;
                        // 不规则 is tested before 规则 because 规则 is contained in 不规则; testing 规则 first
                        // would label every irregular shape Regular. Feature tags then append with
                        // a leading comma, for example "Irregular,Papillary,Diffuse". If neither
                        // base word is present, the result starts with the comma.
                        if (!string.IsNullOrEmpty(item.Shape_Result?? string.Empty))
                        {
                            if (item.Shape_Result.Contains("不规则"))
                            {
                                shaperesult = "Irregular";
                            }
                            else if (item.Shape_Result.Contains("规则"))
                            {
                                shaperesult = "Regular";
                            }
                            if (item.Shape_Result.Contains("乳头状"))
                            {
                                shaperesult += ",Papillary";
                            }
                            if (item.Shape_Result.Contains("结节状"))
                            {
                                shaperesult += ",Nodular";
                            }
                            if (item.Shape_Result.Contains("菜花状"))
                            {
                                shaperesult += ",Cauliflower";
                            }
                            if (item.Shape_Result.Contains("弥漫状"))
                            {
                                shaperesult += ",Diffuse";
                            }
                        }
                        // 无结石或钙化 sets None. Otherwise coarse, micro and stone tags accumulate, for
                        // example "Macrocalcifications,Stone". The resulting string fills the
                        // Tumor Surface column.
                        string calcresult = item.Calc_Result?? string.Empty;
                        string calcresult_new = string.Empty;
                        if (calcresult.Contains("无结石或钙化")) calcresult_new = "None,";
                        else
                        {
                            if (calcresult.Contains("粗")) calcresult_new += "Macrocalcifications,";
                            if (calcresult.Contains("微")) calcresult_new += "Microcalcifications,";
                            if (calcresult.Contains("有结石")) calcresult_new += "Stone,";
                        }
                        calcresult_new = calcresult_new.TrimEnd(',');
                        string echoresult = item.Echo_Result?? string.Empty;
                        string echoresult_new = string.Empty;
                        // Only low, iso and high echo are recognised for bladder. 极低 is still
                        // stripped first, so 极低回声 text is not counted as Hypoechoic.
                        if (echoresult.Replace("极低", string.Empty).Contains("低回声")) echoresult_new += "Hypoechoic,";
                        if (echoresult.Contains("等回声")) echoresult_new += "Isoechoic,";
                        if (echoresult.Contains("高回声")) echoresult_new += "Hyperechoic,";
                        echoresult_new = echoresult_new.TrimEnd(',');
                        string echoresult_m = item.Echo_Main?? string.Empty;
                        string echoresult_m_new = string.Empty;
                        // Main echo keeps one label, and the last matching check wins.
                        if (echoresult_m.Replace("极低", string.Empty).Contains("低回声")) echoresult_m_new="Hypoechoic";
                        if (echoresult_m.Contains("等回声")) echoresult_m_new="Isoechoic";
                        if (echoresult_m.Contains("高回声")) echoresult_m_new="Hyperechoic";
                        // Basal attachment is a single label with last-match-wins across the four
                        // phrases; other text leaves it empty.
                        string basalpart_result = item.Basal_part_result?? string.Empty;
                        string basalpart_result_new = string.Empty;
                        if (basalpart_result.Contains("宽基底")) basalpart_result_new="Wide Base";
                        if (basalpart_result.Contains("窄基底")) basalpart_result_new="Narrow Basement";
                        if (basalpart_result.Contains("有蒂且清晰")) basalpart_result_new="Pedicled Clear";
                        if (basalpart_result.Contains("有蒂不清晰")) basalpart_result_new="Pedicled Not Clear";

                        List<string> infos = new List<string>();
                        infos.Add(item.CheckPart.Split('_')[1]);
                        infos.Add((item.ImageType ?? 0) <= 1 ? "B-Model" : "Doppler");
                        infos.Add(item.ImageName);
                        infos.Add((item.ImageFingerNo ?? -1).ToString());
                        infos.Add((item.ImageQuality??string.Empty).Replace("甲","A").Replace("乙","B").Replace("丙","C").Replace("丁","D"));
                        infos.Add(item.Points??string.Empty);

                        // Position and triangle clarity are exact matches on the quoted phrases,
                        // including their curly quote marks.
                        infos.Add((item.Position_result??string.Empty) == ("位于“三角区”") ? "Triangle Area" :
                        (item.Position_result) == ("位于“非三角区”") ? "Non Triangular Area" : "");
                        infos.Add(item.Triangle_points??string.Empty);

                        infos.Add((item.Triangle_result??string.Empty) == ("“三角区”区域明确") ? "Clear" :
                        (item.Triangle_result) == ("“三角区”区域无法明确判断") ? "Not Clear" : "");
                        // Edge smoothness: 光滑 is written as Clear and 不光滑 as Not Clear, exact
                        // match, into the Edges column.
                        infos.Add((item.Edges_Result??string.Empty) == ("光滑") ? "Clear" :
                        (item.Edges_Result) == ("不光滑") ? "Not Clear" :"");
                        infos.Add(item.Edges_Points??string.Empty);
                        // The shape verdict is followed by the four shape point fields, in the
                        // same order as the Papillary, Nodular, Cauliflower and Diffuse columns.
                        infos.Add(shaperesult);
                        infos.Add(item.Shape_papillary??string.Empty);
                        infos.Add(item.Shape_nodular??string.Empty);
                        infos.Add(item.Shape_cauliflower??string.Empty);
                        infos.Add(item.Shape_diffuse??string.Empty);
                        infos.Add(calcresult_new);
                        infos.Add(item.Calc_Point1_Rects);
                        infos.Add(item.Calc_Point2_Rects);
                        infos.Add(item.Calc_Point3_Rects);
                        infos.Add(echoresult_new);
                        infos.Add(echoresult_m_new);
                        infos.Add((item.Homogeneity??string.Empty) == "均质" ? "Homogeneous" : item.Homogeneity == "非均质" ? "Heterogeneous" : "");
                        // Only the low, median and high rect fields are written, matching the
                        // three echo rect columns defined for bladder.
                        infos.Add(item.Echo_Low_Rects??string.Empty);
                        infos.Add(item.Echo_Median_Rects??string.Empty);
                        infos.Add(item.Echo_High_Rects??string.Empty);

                        infos.Add(basalpart_result_new);
                        infos.Add(item.Basal_part_points??string.Empty);
                        // Wall layer 清晰 / 模糊 becomes Clear / Not Clear, and wall continuity 无中断 /
                        // 有中断 becomes Continuity / Discontinuity, both by exact match.
                        infos.Add((item.Blad_wall_layer_result??string.Empty) == "清晰" ? "Clear" : item.Blad_wall_layer_result == "模糊" ? "Not Clear" : "");
                        infos.Add(item.Blad_wall_layer_points??string.Empty);
                        infos.Add((item.Blad_wall_continuity_result??string.Empty) == "无中断" ? "Continuity" : item.Blad_wall_continuity_result == "有中断" ? "Discontinuity" : "");
                        infos.Add(item.Blad_wall_continuity_points??string.Empty);

                        infos.Add((item.DiseaseType??string.Empty) == ("良性") ? "Benign" : 
                        (item.DiseaseType) == ("恶性") ? "Malignant" : (item.DiseaseType) == ("建议穿刺") ? "Puncture" : "");
                        infos.Add((item.DiseaseType_r??string.Empty) == ("良性") ? "Benign" : 
                        (item.DiseaseType_r) == ("恶性") ? "Malignant" : "");
                        infos.Add((item.Havepathology??string.Empty) == ("有") ? "Yes" : 
                        (item.Havepathology) == ("无") ? "No" : "");
                        infos.Add(item.CheckID);
                        var arrays = infos.ToArray();
                        if (!string.IsNullOrEmpty(timeExtend))
                            arrays = WriteImageHyperLink(timeExtend, item, arrays);
                        dt.LoadDataRow(arrays, true);
                    }
                    else
                    {
                        //非分析状态
                        string[] arrays = new string[] {
                        item.CheckPart.Split('_')[1],
                        (item.ImageType ?? 0) <= 1 ? "B-Model" : "Doppler",
                        item.ImageName,
                        (item.ImageFingerNo ?? -1).ToString(),
                        item.Points??string.Empty,
                        (item.DiseaseType??string.Empty) == ("良性") ? "Benign" : 
                        (item.DiseaseType) == ("恶性") ? "Malignant" : (item.DiseaseType) == ("建议穿刺") ? "Puncture" : "",
                        (item.Havepathology??string.Empty) == ("有") ? "Yes" : 
                        (item.Havepathology) == ("无") ? "No" : "",
                        item.CheckID};
                        if (!string.IsNullOrEmpty(timeExtend))
                            arrays = WriteImageHyperLink(timeExtend, item, arrays);
                        dt_NoDraw.LoadDataRow(arrays, true);
                    }
                }

            }
            catch (Exception exp)
            {
                _log.Error("ExportResultsBase64(List<CheckResults> results)", exp);
            }

            // Same one-sheet or two-sheet choice as the other part methods.
            if (dt_NoDraw.Rows.Count >= 1)
                base64str = ExportExcel(dt, "CheckResults", dt_NoDraw, "RoI_Only");
            else
                base64str = ExportExcel(dt, "CheckResults");

            return base64str;
        }

        #region "utils"

        /// <summary>
        /// Writes dt into one worksheet and returns the package as Base64. Returns null when dt is
        /// null or empty, or when EPPlus throws, in which case the error is logged. Its layout
        /// matches WriteData2WorkSheet except that the header-pass AutoFit is capped at 100 instead
        /// of 120.
        /// </summary>
        private static string ExportExcel(DataTable dt, string sheetName)
        {
            if (dt == null || !(dt.Rows.Count > 0)) return null;

            try
            {
                // The package lives in memory only; GetAsByteArray below serialises it.
                ExcelPackage excel = new ExcelPackage();

                var worksheet = excel.Workbook.Worksheets.Add(sheetName);

                // EPPlus cells are 1-based: headers go in row 1 starting at column A, and data
                // rows start at row 2.
                int row = 1, col = 1;

                //表头写入
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    worksheet.Cells[row, col + i].Value = dt.Columns[i].ColumnName;
                    worksheet.Cells[row, col + i].Style.Font.Bold = true;
                    worksheet.Cells[row, col + i].Style.Font.Size = 16;
                    // This first AutoFit sees only the header text. The pass after the data loop
                    // refits the widths with the values in place.
                    worksheet.Column(col + i).AutoFit(12, 100);
                }
                row++; //换行

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    for (int j = 0; j < dt.Columns.Count; j++)
                    {
                        // Every column is string-typed, so the value is already text; a DBNull
                        // cell gives an empty string through ToString.
                        string value = dt.Rows[i][j].ToString();
                        // Any cell containing "file:" gets a relative hyperlink whose target is
                        // the text with every "file:" removed. The cell still displays the
                        // original text, prefix included. The test runs on every column, not only
                        // Picture Hyperlink.
                        if (value.Contains("file:"))
                        {
                            worksheet.Cells[row + i, col + j].Hyperlink = new ExcelHyperLink(value.Replace("file:", ""), UriKind.Relative);
                        }
                        worksheet.Cells[row + i, col + j].Value = value;
                    }
                    worksheet.Row(row + i).CustomHeight = true;

                }

                // Set after the data loop on the whole worksheet range, so it covers the header
                // row and every data cell.
                worksheet.Cells.Style.Font.Size = 12;//表格中字体大小
                worksheet.Cells.Style.VerticalAlignment = ExcelVerticalAlignment.Center;//垂直居中
                worksheet.Cells.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;//水平居中
                worksheet.Cells.Style.WrapText = false;

                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    // Second width pass, bounded 12–120, now measures the data values.
                    worksheet.Column(col + i).AutoFit(12, 120);
                }

                // The bytes are taken before the worksheet and package are disposed, then Base64
                // encoded for a text result.
                byte[] excelbyte = excel.GetAsByteArray();
                worksheet.Dispose();
                excel.Dispose();

                return Convert.ToBase64String(excelbyte);
            }
            catch (Exception exp)
            {
                _log.Error("ExportExcel(DataTable dt):", exp);
                return null;
            }
        }

        /// <summary>
        /// Returns null only when both tables are null or empty. Otherwise both sheets are created,
        /// so an empty table still yields a sheet with its header row. The draw sheet comes first
        /// and the outline-less sheet second. Callers always pass constructed tables and two
        /// different sheet names, CheckResults and RoI_Only.
        /// </summary>
        private static string ExportExcel(DataTable dt_draw, string sheetName_draw, DataTable dt_nodraw, string sheetName_nodraw)
        {
            if ((dt_draw == null || !(dt_draw.Rows.Count > 0)) && (dt_nodraw == null || !(dt_nodraw.Rows.Count > 0))) return null;

            try
            {
                ExcelPackage excel = new ExcelPackage();

                // Both sheets are added before either is filled, which fixes their tab order
                // regardless of content.
                ExcelWorksheet worksheet_draw = excel.Workbook.Worksheets.Add(sheetName_draw);
                ExcelWorksheet worksheet_nodraw = excel.Workbook.Worksheets.Add(sheetName_nodraw);

                //有勾画轮廓的表数据写入
                worksheet_draw = WriteData2WorkSheet(dt_draw, worksheet_draw);
                //无勾画轮廓的表数据写入
                worksheet_nodraw = WriteData2WorkSheet(dt_nodraw, worksheet_nodraw);

                // Bytes are taken before disposal; a failure anywhere in the block is logged and
                // returns null.
                byte[] excelbyte = excel.GetAsByteArray();
                worksheet_draw.Dispose();
                worksheet_nodraw.Dispose();
                excel.Dispose();

                return Convert.ToBase64String(excelbyte);
            }
            catch (Exception exp)
            {
                _log.Error("ExportExcel(DataTable dt):", exp);
                return null;
            }
        }

        /// <summary>
        /// Writes dt's header row and data rows into the given worksheet from A1 and applies the
        /// sheet-wide styling. It returns the same worksheet object. Both AutoFit passes here use a
        /// 12–120 width range. A null dt throws, which the calling overload catches.
        /// </summary>
        private static ExcelWorksheet WriteData2WorkSheet(DataTable dt, ExcelWorksheet worksheet)
        {
            int row = 1, col = 1;

            //表头写入
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                worksheet.Cells[row, col + i].Value = dt.Columns[i].ColumnName;
                worksheet.Cells[row, col + i].Style.Font.Bold = true;
                worksheet.Cells[row, col + i].Style.Font.Size = 16;
                worksheet.Column(col + i).AutoFit(12, 120);
            }
            row++; //换行

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                for (int j = 0; j < dt.Columns.Count; j++)
                {
                    string value = dt.Rows[i][j].ToString();
                    // Same hyperlink rule as the single-sheet path: any cell with "file:" links to
                    // the text with the prefix removed.
                    if (value.Contains("file:"))
                    {
                        worksheet.Cells[row + i, col + j].Hyperlink = new ExcelHyperLink(value.Replace("file:", ""), UriKind.Relative);
                    }
                    worksheet.Cells[row + i, col + j].Value = value;
                }
                worksheet.Row(row + i).CustomHeight = true;

            }

            // Sheet-wide styling is applied after all cells are written, matching the single-sheet
            // path.
            worksheet.Cells.Style.Font.Size = 12;//表格中字体大小
            worksheet.Cells.Style.VerticalAlignment = ExcelVerticalAlignment.Center;//垂直居中
            worksheet.Cells.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;//水平居中
            worksheet.Cells.Style.WrapText = false;

            for (int i = 0; i < dt.Columns.Count; i++)
            {
                worksheet.Column(col + i).AutoFit(12, 120);
            }
            return worksheet;
        }

        /// <summary>
        /// Rounds point pairs to whole numbers. Input is segments separated by '|', each holding
        /// two points separated by ';', each point written "x,y", optionally in brackets. For
        /// example, "[10.4,20.6;30.5,40.2]" becomes "[10,21;30,40]". Math.Round without a mode
        /// rounds halves to even, so 30.5 becomes 30 and 31.5 becomes 32. Empty input, any parse
        /// error, or a segment with fewer than two points returns an empty string. Extra points or
        /// coordinates beyond the first two are dropped.
        /// </summary>
        private static string GetIntData(string str)
        {
            try
            {
                if (!string.IsNullOrEmpty(str))
                {
                    List<String> intpoints = new List<string>();

                    // Trim removes surrounding whitespace, then every trailing ']' and every
                    // leading '[' is removed before splitting.
                    str = str.Trim().TrimEnd(']').TrimStart('[');
                    string[] temps = str.Split('|');
                    foreach (var t in temps)
                    {
                        // A segment without ';' makes points[1] throw, and the catch turns that
                        // into an empty result for the whole string.
                        string[] points = t.Split(';');
                        string tp1 = points[0];
                        string tp2 = points[1];
                        string[] values = tp1.Split(',');
                        // double.Parse(string) reads with the current culture's number format;
                        // each coordinate is rounded to zero decimals and written back as an
                        // integer string.
                        tp1 = String.Join(",", new string[] { Math.Round(double.Parse(values[0]), 0).ToString(), Math.Round(double.Parse(values[1]), 0).ToString() });
                        values = tp2.Split(',');
                        tp2 = String.Join(",", new string[] { Math.Round(double.Parse(values[0]), 0).ToString(), Math.Round(double.Parse(values[1]), 0).ToString() });

                        intpoints.Add(String.Join(";", new string[] { tp1, tp2 }));
                    }
                    // Rebuilt with the same separators and always wrapped in brackets, even if the
                    // input had none.
                    return "[" + String.Join("|", intpoints.ToArray()) + "]";
                }
                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
        #endregion

    }
}
