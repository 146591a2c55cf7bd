/*
 * Authorized endpoints under api/roi that list an examination's images and fetch detection results
 * through a result server chosen by cpid. They also read or update a check's machine type and
 * working rate. Updates build a partial Checks entity keyed by guid and stamped with the caller's
 * account id, and every action is recorded by the Trace filter.
 */
using Evtaren.Api.Attributes;
using Evtaren.Api.Models;
using Evtaren.Core.Lib;
using Evtaren.Dao.Entity;
using Software;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace Evtaren.Api.Controllers
{
  [Authorize]
  public class PatientController : ApiController
  {
    public RoiService RoiSrv { get; set; }
    public multiPartsFactoryService mpFactory { get; set; }

    [HttpGet]
    [Route("api/roi/cklist")]
    [Trace(Message = "获取图像列表！")]
    public IEnumerable<RoiImageViewModel> GetChecks(string cid)
    {
      // This stays null when the service returns null or no rows, so the caller gets a null body
      // rather than an empty array.
      IEnumerable<RoiImageViewModel> retViewModel = null;
      var checkList = RoiSrv.GetChecks(cid);
      if (checkList != null && checkList.Count() > 0)
      {
        // Select is lazy, so the projection runs when the result is serialized. IsLock is always
        // true, and a null rate or machine type becomes an empty string.
        retViewModel = checkList.Select(x => new RoiImageViewModel()
        {
          guid = x.guid,
          Uid = x.checkid,
          IsLock = true,
          Src = x.imagepath,
          Name = x.imagename,
          Diagnosis = x.doctor_diag,
          Rate=x.check_rate??"",
          MachineType = x.machinetype??"",
          isupload=x.isupload
        });
      }
      return retViewModel;
    }

    [HttpGet]
    [Route("api/roi/result")]
    [Trace(Message = "获取图像检测结果！")]
    public OperationResult GetResults(string ckGuid,string cpid)
    {
      // The factory picks the result server from cpid, and that server looks up the results by the
      // check guid.
      return this.mpFactory.CreateResultServer(cpid).GetResults(ckGuid);
    }

    [HttpPost]
    [Route("api/roi/machinetype")]
    [Trace(Message = "更新机器类型！")]
    public OperationResult PostMachineType(RoiMachineTypeViewModel vm)
    {
      var identity = Modules.IdentityUtils.GetIdentity(Request.GetRequestContext());
      // Only guid, machinetype and updator are set, and a null machine type is saved as an empty
      // string.
      var check = new Dao.Entity.Checks()
      {
        guid = vm.CheckId,
        machinetype = vm.MachineType ?? "",
        updator = identity.AccountId
      };
      return this.RoiSrv.UpdateMachineType(check);
    }

    [HttpGet]
    [Route("api/roi/machinetype")]
    [Trace(Message = "获取默认的机器类型！")]
    public string GetMachineType()
    {
      return this.RoiSrv.GetTempMachineType();
    }
    /// <summary>
    /// 工作频率
    /// </summary>
    /// <param name="vm"></param>
    /// <returns></returns>
    [HttpPost]
    [Route("api/roi/rate")]
    [Trace(Message = "更新机器频率！")]
    public OperationResult PostRate(RoiMachineRateViewModel vm)
    {
      var identity = Modules.IdentityUtils.GetIdentity(Request.GetRequestContext());
      // This follows the same partial-entity pattern as PostMachineType, here carrying check_rate,
      // with null saved as an empty string.
      var check = new Dao.Entity.Checks()
      {
        guid = vm.CheckId,
        check_rate = vm.Rate ?? "",
        updator = identity.AccountId
      };
      return this.RoiSrv.UpdateMachineRate(check);
    }

    [HttpGet]
    [Route("api/roi/rate")]
    [Trace(Message = "获取默认的机器频率！")]
    public string GetRate()
    {
      return this.RoiSrv.GetTempRate();
    }
  }
}
