/*
 * Web API endpoints for login support and account details. The remember-password action reads and
 * decrypts a stored credential pair, while the account actions read or update a user's profile
 * through PermissionService. GetUserinfo and ModifyUserinfo require roles 1 to 4; GetRememberPwd
 * allows anonymous access.
 */
using Evtaren.API.Entity.ViewModel;
using Evtaren.Api.Models;
using Evtaren.Core.Lib;
using Evtaren.Dao.Entity;
using Evtaren.Logging;
using Software;
using Software.Encrypt;
using System;
using System.Web.Http;

namespace Evtaren.Api.Controllers
{
    /// <summary>
    /// 登录数据控制器，存放WEB端系统域名下LOGIN的所有数据接口，包括忘记密码，修改密码等
    /// </summary>
    public class LoginController : ApiController
    {
        public PermissionService PermissionSrv { get; set; }

        public LoginService LoginSrv { get; set; }

        /// <summary>
        /// 获取上传日志
        /// </summary>
        public AsUploadService asUploadService { get; set; }


        /// <summary>
        /// 获取当前记住用户密码
        /// </summary>
        /// <returns></returns>
        [Route("api/remember"), Evtaren.Api.Attributes.Trace(Message = "查询记住密码"), AllowAnonymous]
        public object GetRememberPwd()
        {
            // The stored value is encrypted and decrypted below; an empty value means nothing is
            // remembered.
            var pass = LoginSrv.RememberPsw(); //查看是否需要记住密码
            // The upload list is reset on every call, whether or not a password is remembered.
            asUploadService.ResetList();
            if (!string.IsNullOrEmpty(pass))
            {
                string passDe = DESEncrypt.Decrypt(pass); //解密
                // The decrypted text is split on "|-|" with empty parts dropped; "u1|-|pw" gives
                // account "u1" and password "pw".
                string[] passArr = passDe.Split(new[] { "|-|" }, StringSplitOptions.RemoveEmptyEntries);
                // Any other part count, for example "u1|-|", which leaves one part, gives null.
                if (passArr.Length == 2)
                {
                    return new
                    {
                        accountid = passArr[0],
                        password = passArr[1]
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// 获取用户详细信息
        /// </summary>
        /// <param name="account"></param>
        /// <returns></returns>
        [Route("api/account/detail"), Evtaren.Api.Attributes.Trace(Message = "获取用户详细信息"), HttpGet, Authorize(Roles = "1,2,3,4")]
        public UserinfoViewModel GetUserinfo(string account = null)
        {
            UserInfo userInfo = null;
            UserinfoViewModel userinfoViewModel = null;

            // Without an account argument, the caller's own account ID from the request identity
            // is used.
            if (string.IsNullOrEmpty(account))
                userInfo = PermissionSrv.QueryUserinfoByAccountId(Modules.IdentityUtils.GetIdentity(RequestContext).AccountId);
            else
                userInfo = PermissionSrv.QueryUserinfoByAccountId(account);

            // An unknown account returns null instead of an error.
            if (userInfo != null)
            {
                userinfoViewModel = new UserinfoViewModel()
                {
                    Guid = userInfo.Guid,
                    AccountID = userInfo.AccountID,
                    Username = userInfo.UserName,
                    Gender = userInfo.Gender,
                    Birth = userInfo.Birthday,
                    Professional = userInfo.Professional,
                    Department = userInfo.Department,
                    Cellphone = userInfo.Cell_Phone,
                    JurisdictionLevel = userInfo.JurisdictionLevel
                };
            }

            return userinfoViewModel;
        }


        /// <summary>
        /// 修改用户信息
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        [Route("api/account/detail"), Evtaren.Api.Attributes.Trace(Message = "更新用户信息"), HttpPost, Authorize(Roles = "1,2,3,4")]
        public OperationResult ModifyUserinfo(UserinfoViewModel info)
        {
            OperationResult rt = new OperationResult();
            if (!ModelState.IsValid)
            {
                rt.ResultType = OperationResultType.ParamError;
                return rt;
            }
            // Only profile fields are copied; AccountID and JurisdictionLevel from the request are
            // not put on the entity, and Guid identifies the user.
            var userInfo = new UserInfo()
            {
                Guid = info.Guid,
                UserName = info.Username,
                Gender = info.Gender,
                Birthday = info.Birth,
                Professional = info.Professional,
                Department = info.Department,
                Cell_Phone = info.Cellphone,
                Updator = Evtaren.Api.Modules.IdentityUtils.UserData<Evtaren.Api.Modules.Identity>(RequestContext).AccountId,
                UpdateTime = DateTime.Now
            };
            // The password goes to the service separately from the profile entity.
            rt = PermissionSrv.ModifyUserinfo(userInfo, info.Password);
            return rt;
        }
    }
}
