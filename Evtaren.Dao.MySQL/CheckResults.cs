/*
 * Carries one result row joined with its check for ResultsRepository.GetCheckResults, which uses
 * the same object both as its filter and as the shape of each returned row. The filter reads
 * CheckPart, which is always required, plus CheckID, CheckGuid, DoctorID, ImageType and IsChecked.
 * The query's column aliases fill the block from CheckPart to ContentJson. The analysis properties
 * from Orientation_Ratio down are not among the selected columns, so they stay null on rows that
 * come straight from the query.
 */
using System;

namespace Evtaren.Dao.Entity
{
    /// <summary>
    /// 检测结果：一行一个结果及其检查。请求时 draw/CheckPart/FilePath/TimeExtend 为查询条件，
    /// 分析字段保存在结果的 ContentJson 中，读出时填回这些属性。
    /// </summary>
    public class CheckResults
    {
        /// <summary>
        /// The SQL of GetCheckResults names none of draw, FilePath or TimeExtend.
        /// </summary>
        public int draw { get; set; }
        /// <summary>
        /// Also selected back from c.checkpart, so each returned row repeats the part it was
        /// filtered on.
        /// </summary>
        public string CheckPart { get; set; }
        public string FilePath { get; set; }
        public string TimeExtend { get; set; }

        /// <summary>
        /// Filter on c.guid when set; on returned rows it holds the owning check's guid, which
        /// results.checkguid points to.
        /// </summary>
        public string CheckGuid { get; set; }
        public string CheckID { get; set; }
        public string ResultID { get; set; }
        public string DoctorID { get; set; }
        public string DoctorName { get; set; }
        /// <summary>
        /// A null value means no filter on image type; any other value limits rows to that
        /// r.imagetype.
        /// </summary>
        public int? ImageType { get; set; }
        public string ImageName { get; set; }
        public string ImagePath { get; set; }
        public int? ImageFingerNo { get; set; }
        /// <summary>
        /// Mapped from c.nodrawoutline, the same column that ChecksRepository.GetList with
        /// forOutline requires to be 0.
        /// </summary>
        public bool NoDrawOutline { get; set; }
        /// <summary>
        /// Compared through IFNULL(c.ischecked, 0), so a filter of 0 also matches checks with no
        /// status; the returned value is the raw column and may be null.
        /// </summary>
        public int? IsChecked { get; set; }
        public string Doctor_Diag { get; set; }
        /// <summary>
        /// Taken from r.createtime, the result's own time rather than the check's. Rows are ordered
        /// on it first, then on ResultID.
        /// </summary>
        public DateTime? CreateTime { get; set; }
        /// <summary>
        /// Raw results.contentjson, as written by ResultsRepository.InsertSql or by
        /// ChecksRepository.SaveDiagnosis from a check's diseaseresult.
        /// </summary>
        public string ContentJson { get; set; }

        /// <summary>
        /// Orientation_Ratio and Aspect_Ratio are the only numeric analysis values; every other
        /// analysis property is a string.
        /// </summary>
        public double? Orientation_Ratio { get; set; }
        public double? Aspect_Ratio { get; set; }
        public string area { get; set; }
        /// <summary>
        /// Most analysis values come in pairs, one ending in _Points or _points and one in _Result
        /// or _result, and this class holds each as an uninterpreted string.
        /// </summary>
        public string Aspect_Points { get; set; }
        public string Aspect_Result { get; set; }
        public string Basal_part_points { get; set; }
        public string Basal_part_result { get; set; }
        public string Blad_wall_continuity_points { get; set; }
        public string Blad_wall_continuity_result { get; set; }
        public string Blad_wall_layer_points { get; set; }
        public string Blad_wall_layer_result { get; set; }
        public string Calc_Point { get; set; }
        public string Calc_Point1_Rects { get; set; }
        public string Calc_Point2_Rects { get; set; }
        public string Calc_Point3_Rects { get; set; }
        public string Calc_Point_Rects { get; set; }
        public string Calc_Result { get; set; }
        public string Comp_Result { get; set; }
        public string Convexity_points { get; set; }
        public string Convexity_result { get; set; }
        public string Cystic_change_points { get; set; }
        public string Cystic_change_result { get; set; }
        public string DiseaseType { get; set; }
        public string DiseaseType_r { get; set; }
        public string Echo_High_Rects { get; set; }
        public string Echo_Low_Rects { get; set; }
        public string Echo_Main { get; set; }
        public string Echo_Median_Rects { get; set; }
        public string Echo_No_Rects { get; set; }
        public string Echo_Result { get; set; }
        public string Echo_Vlow_Rects { get; set; }
        public string Edges_Points { get; set; }
        public string Edges_Result { get; set; }
        public string Extrusion_points { get; set; }
        public string Extrusion_result { get; set; }
        public string Havepathology { get; set; }
        public string Hepatic_capsule_points { get; set; }
        public string Hepatic_capsule_result { get; set; }
        public string Homogeneity { get; set; }
        public string Hype_Halo_Points { get; set; }
        public string Hype_Halo_Result { get; set; }
        public string ImageQuality { get; set; }
        public string Isoecho_Points { get; set; }
        public string Las_Points { get; set; }
        public string Las_Result { get; set; }
        public string Lym_Hilus_Points { get; set; }
        public string Lym_Hilus_Result { get; set; }
        public string Mass_fusion_points { get; set; }
        public string Mass_fusion_result { get; set; }
        public string Orientation_Points { get; set; }
        public string Orientation_Result { get; set; }
        public string Pf_Enhancement_Points { get; set; }
        public string Pf_Result { get; set; }
        public string Pf_Shadowing_Points { get; set; }
        public string Points { get; set; }
        public string Position_points { get; set; }
        public string Position_result { get; set; }
        public string Pre_vas_compression_points { get; set; }
        public string Pre_vas_compression_result { get; set; }
        public string Quantity_result { get; set; }
        public string Renal_capsule_points { get; set; }
        public string Renal_capsule_result { get; set; }
        public string Renal_sinus_deformation_points { get; set; }
        public string Renal_sinus_deformation_result { get; set; }
        public string Renal_sinus_separation_points { get; set; }
        public string Renal_sinus_separation_result { get; set; }
        public string Shape_Angu { get; set; }
        public string Shape_cauliflower { get; set; }
        public string Shape_diffuse { get; set; }
        public string Shape_Extension_Points { get; set; }
        public string Shape_Irre { get; set; }
        public string Shape_Leaf { get; set; }
        public string Shape_Lobu { get; set; }
        public string Shape_nodular { get; set; }
        public string Shape_papillary { get; set; }
        public string Shape_Points { get; set; }
        public string Shape_Result { get; set; }
        public string Shape_Skin { get; set; }
        public string Sound_halo_points { get; set; }
        public string Sound_halo_result { get; set; }
        public string Ti_Points { get; set; }
        public string Triangle_points { get; set; }
        public string Triangle_result { get; set; }
    }
}
