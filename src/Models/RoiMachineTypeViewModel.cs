namespace Evtaren.Api.Models
{
    /// <summary>
    /// Used to update the machine type on the check identified by CheckId.
    /// </summary>
    public class RoiMachineTypeViewModel
    {
        /// <summary>
        /// 检查编号
        /// </summary>
        public string CheckId { get; set; }
        /// <summary>
        /// 机型
        /// </summary>
        public string MachineType { get; set; }
    }
}
