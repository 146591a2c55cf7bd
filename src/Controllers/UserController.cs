/*
 * Authorized user-administration endpoints for listing, viewing, saving, deleting, locking and
 * unlocking users, resetting passwords and listing permissions. Most calls forward to
 * UserinfoService or PermissionService. Write operations stamp the caller's account id from
 * IdentityUtils as updator, together with the current time. SaveUserInfo chooses between insert
 * and update by whether the posted data carries a Creator.
 */
using Evtaren.Api.Attributes;
using Evtaren.Api.Models;
using Evtaren.Api.Modules;
using Evtaren.Core.Lib;
using Evtaren.Dao.Entity;
using Newtonsoft.Json;
using Software;
using Software.Encrypt;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace Evtaren.Api.Controllers
{
    /// <summary>
    /// 用户控制器
    /// </summary>
    [Authorize]
    public class UserController : ApiController
    {
        /// <summary>
        /// get or set 用户查询对象
        /// </summary>
        public UserinfoService userService { get; set; }

        /// <summary>
        /// 权限查询对象
        /// </summary>
        public PermissionService permService { get; set; }

        /// <summary>
        /// 查询用户
        /// </summary>
        /// <param name="userInfo"></param>
        /// <returns></returns>
        [Route("api/userlist")]
        [Trace(Message = "查询用户管理页面中的数据")]
        [HttpPost]
        public object GetUserList(UserInfo userInfo)
        {
            List<UserInfo> list = this.userService.GetUserList(userInfo);
            // The response echoes the request's draw and reports the returned list's size as both
            // recordsTotal and recordsFiltered, so both totals describe only the rows returned.
            return new { userInfo.draw, recordsTotal = list.Count, recordsFiltered = list.Count, list };

        }
        /// <summary>
        /// 根据AccountID查询某个用户
        /// </summary>
        /// <param name="userInfo"></param>
        /// <returns></returns>
        [Route("api/oneuser")]
        [Trace(Message = "查询单个用户")]
        [HttpPost]
        public object GetOneUser(UserInfo userInfo)
        {
            // The user is looked up through PermissionService by AccountID alone; the other posted
            // fields are ignored.
            return this.permService.QueryUserinfoByAccountId(userInfo.AccountID);
        }
        /// <summary>
        /// 保存修改
        /// </summary>
        /// <param name="userInfoView"></param>
        /// <returns></returns>
        [Route("api/saveuser")]
        [Trace(Message = "保存用户管理界面的编辑")]
        [HttpPost]
        public OperationResult SaveUserInfo(UserinfoPostViewModel userInfoView)
        {
            OperationResult result = new OperationResult();
            // A validation failure returns ParamError, with a message localized from the key that
            // IdentityUtils derives from ModelState; the service is not called.
            if (!ModelState.IsValid)
            {
                result.ResultType = OperationResultType.ParamError;
                result.Message = Language.Default[IdentityUtils.GetErrorMessage(ModelState)];
                return result;
            }
            if (!string.IsNullOrEmpty(userInfoView.Jurisdiction))
            {
                // This replaces JurisdictionLevel with the level of the permission named by
                // Jurisdiction; an empty Jurisdiction keeps the posted level.
                userInfoView.JurisdictionLevel = this.permService.GetOnePermissions(new Permissions() { PermissionName = userInfoView.Jurisdiction }).Level;
            }
            var identity = IdentityUtils.GetIdentity(Request.GetRequestContext());
            var Updater = identity.AccountId;

            // The view model is copied into a UserInfo by parsing its ToString() output as JSON,
            // so that output must be JSON whose property names match UserInfo.
            UserInfo info = JsonConvert.DeserializeObject<UserInfo>(userInfoView.ToString());
            // A non-empty Creator marks an existing user: CreateTime is cleared to null, and only
            // the updator, update time and lock flag are set before updating.
            if (!string.IsNullOrEmpty(info.Creator))
            {
                info.CreateTime = null;
                info.Updator = Updater;
                info.UpdateTime = DateTime.Now;
                // IsLocked is assigned from the view model after deserialization, in both this
                // branch and the insert branch.
                info.IsLocked = userInfoView.IsLocked;
                return this.userService.UpdateUserInfo(info);
            }
            else
            {
                // For a new user, the caller becomes both creator and updator, and both timestamps
                // are set to now.
                info.Creator = Updater;
                info.CreateTime = DateTime.Now;
                info.Updator = Updater;
                info.UpdateTime = DateTime.Now;
                info.IsLocked = userInfoView.IsLocked;
                return this.userService.InsertUserInfo(info);
            }
        }
        /// <summary>
        /// 删除用户
        /// </summary>
        /// <param name="userinfo"></param>
        /// <returns></returns>
        [Route("api/deleteuser")]
        [Trace(Message = "删除用户")]
        [HttpPost]
        public object DeleteUserInfo(UserInfo userinfo)
        {
            // The service takes a list, so the posted user, with only AccountID and IsActive kept,
            // is wrapped as its sole item.
            List<UserInfo> userList = new List<UserInfo>();
            userList.Add(new UserInfo() { AccountID = userinfo.AccountID, IsActive = userinfo.IsActive });
            return this.userService.DeleteUserInfo(userList);
        }
        /// <summary>
        /// 重置密码
        /// </summary>
        /// <param name="userinfo"></param>
        /// <returns></returns>
        [Route("api/resetuserpsw")]
        [Trace(Message = "重置密码")]
        [HttpPost]
        public OperationResult ResetUserPsw(UserInfo userinfo)
        {
            List<Accounts> accountList = new List<Accounts>();

            // IDs is a comma-separated list, and empty entries are skipped, so "a,,b," resets
            // exactly two accounts, a and b.
            string[] IDsarr = userinfo.IDs.Split(',');
            for (int i = 0; i < IDsarr.Length; i++)
            {
                if (!string.IsNullOrEmpty(IDsarr[i]))
                {
                    // Each password is set to the MD5 of that entry's own account ID, with the
                    // caller as updator and the current time as UpdateTime.
                    accountList.Add(new Accounts() { AccountID = IDsarr[i], Password = CryptCore.MD5(IDsarr[i]), Updator = IdentityUtils.GetIdentity(Request.GetRequestContext()).AccountId, UpdateTime = DateTime.Now });
                }
            }

            return this.userService.ResetPsw(accountList);
        }
        /// <summary>
        /// 解锁账户
        /// </summary>
        /// <param name="account"></param>
        [Route("api/unlockaccount")]
        [Trace(Message = "解锁账户")]
        [HttpPost]
        public OperationResult UnlockAccount(Accounts account)
        {
            OperationResult result = new OperationResult();
            // An empty AccountID returns ServerException with no message and does not call the
            // service.
            if (!string.IsNullOrEmpty(account.AccountID))
            {
                account.Updator = IdentityUtils.GetIdentity(Request.GetRequestContext()).AccountId;
                account.UpdateTime = DateTime.Now;
                return this.userService.UnlockAccount(account);
            }
            else
            {
                result.ResultType = OperationResultType.ServerException;
                return result;
            }
        }
        [Route("api/lockaccount")]
        [Trace(Message = "锁定账户")]
        [HttpPost]
        public OperationResult LockAccount(Accounts account)
        {
            // This mirrors UnlockAccount with the same empty-AccountID check, but calls
            // LockAccount on the service.
            OperationResult result = new OperationResult();
            if (!string.IsNullOrEmpty(account.AccountID))
            {
                account.Updator = IdentityUtils.GetIdentity(Request.GetRequestContext()).AccountId;
                account.UpdateTime = DateTime.Now;
                return this.userService.LockAccount(account);
            }
            else
            {
                result.ResultType = OperationResultType.ServerException;
                return result;
            }
        }
        /// <summary>
        /// 权限列表
        /// </summary>
        /// <param name="permission"></param>
        /// <returns></returns>
        [Route("api/permissionslist")]
        [Trace(Message = "查询权限列表")]
        [HttpPost]
        public object GetPermissionsList(Permissions permission)
        {
            // The posted permission filter is forwarded unchanged to PermissionService.
            return this.permService.GetPermissionsList(permission);
        }
    }
}
