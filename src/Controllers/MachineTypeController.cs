/*
 * Web API endpoints for machine types and each type's cached eraser mask regions, passing requests
 * straight to MachineTypeService.
 */
using Evtaren.API.Entity;
using Evtaren.Api.Models;
using Evtaren.Core.Lib;
using Software;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;

namespace Evtaren.Api.Controllers
{
    public class MachineTypeController : ApiController
    {
        public MachineTypeService MachineTypeSrv { get; set; }

        public RoiService RoiSrv { get; set; }


        [HttpGet, Route("api/machinetypes"), Evtaren.Api.Attributes.Trace(Message = "获取所有机器类型！")]
        public IEnumerable<OptionViewModel> GetMachineTypes()
        {
            var mtps = MachineTypeSrv.GetMachineTypes();
            // Each machine type becomes an option whose text and value are both its name.
            var qs = mtps.Select(x => { return new OptionViewModel() { Text = x.machinetype, Value = x.machinetype }; });
            return qs;
        }

        /// <summary>
        ///根据设备类型获取设备对应后台擦除区域信息
        /// </summary>
        /// <param name="mtype"></param>
        /// <returns></returns>
        [HttpGet, Route("api/GetErasermaskInfo"), Evtaren.Api.Attributes.Trace(Message = "获取当前设备缓存擦除区域！")]
        public OperationResult GetErasermaskInfo(string mtype)
        {
            // mtype is passed as the key for the eraser mask lookup.
            return MachineTypeSrv.getErasermaskinfoByMguid(mtype);
        }

        [HttpPost, Route("api/insertEraser"), Evtaren.Api.Attributes.Trace(Message = "添加设备缓存擦除区域")]
        public OperationResult AddEraser(OptionViewModel obj)
        {
            // Value is passed first and Text second.
            return MachineTypeSrv.AddEraserMaskInfo(obj.Value, obj.Text);
        }
    }
}
