/*
 * Account services pass calls to the injected repositories for three concerns: login, the
 * signed-in user's own profile and permissions, and administration of users. Login covers account
 * lookup, error counting, unlocking and one remembered-login entry kept in system config. Each
 * class holds only settable repository properties, so these must be assigned before any method
 * runs. The administrative writes report the number of affected rows through one shared helper.
 * That helper turns a positive count into success and zero into a not-found result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evtaren.Dao.Entity;
using Evtaren.Dao.MySQL;
using Software;
using Software.Encrypt;

namespace Evtaren.Core.Lib
{
    /// <summary>
    /// 登录
    /// </summary>
    public class LoginService
    {
        /// <summary>
        /// System-config key under which both RememberPsw overloads store and read back the
        /// remembered login text.
        /// </summary>
        private const string RememberKey = "remember_password";

        public IAccountRepository AccountRepository { get; set; }
        public ISysConfigRepository SysConfigRepository { get; set; }

        /// <summary>
        /// 账号信息，role 为用户的权限等级
        /// </summary>
        public virtual Accounts QueryAccount(string accountId, out int? role)
        {
            // The role comes from the user profile and stays null when no profile exists for the
            // account. The account is read in a separate call, so either one may be found without
            // the other.
            role = AccountRepository.GetUserInfo(accountId)?.JurisdictionLevel;
            return AccountRepository.GetAccount(accountId);
        }

        /// <summary>
        /// 密码错误一次，满五次锁定
        /// </summary>
        public virtual void LockAccount(string accountId)
        {
            // Only the repository's error counter is touched here; this method does not compare
            // the count or set the locked flag itself.
            AccountRepository.AddErrorCount(accountId);
        }

        public virtual void UnlockAccount(Accounts account)
        {
            // Clears the locked flag through the same repository call that UserinfoService uses
            // for both locking and unlocking.
            AccountRepository.SetLocked(account, false);
        }

        /// <summary>
        /// 保存记住的登录信息，空串清除
        /// </summary>
        public virtual void RememberPsw(string metadata)
        {
            // Overwrites the single stored value, so only the last remembered login is kept.
            SysConfigRepository.Set(RememberKey, metadata);
        }

        public virtual string RememberPsw()
        {
            return SysConfigRepository.Get(RememberKey);
        }
    }

    /// <summary>
    /// 权限与个人资料
    /// </summary>
    public class PermissionService
    {
        public IAccountRepository AccountRepository { get; set; }
        public IPermissionsRepository PermissionsRepository { get; set; }

        public virtual UserInfo QueryUserinfoByAccountId(string accountId)
        {
            return AccountRepository.GetUserInfo(accountId);
        }

        /// <summary>
        /// 修改本人资料；密码不为空时同时修改密码，并结束初始状态
        /// </summary>
        public virtual OperationResult ModifyUserinfo(UserInfo info, string password)
        {
            // A profile update that touches zero rows is treated as a missing user, and the
            // password step is then skipped.
            if (AccountRepository.UpdateProfile(info) == 0)
                return new OperationResult(OperationResultType.ValueNonExist, "用户不存在");
            if (!string.IsNullOrEmpty(password))
            {
                // The MD5 of the given text is stored. The false argument marks this as a
                // self-service change, unlike UserinfoService.ResetPsw, which passes true.
                AccountRepository.SetPassword(new Accounts { Guid = info.Guid, Password = CryptCore.MD5(password), Updator = info.Updator, UpdateTime = info.UpdateTime }, false);
            }
            return new OperationResult(OperationResultType.Success, string.Empty);
        }

        public virtual Permissions GetOnePermissions(Permissions permission)
        {
            // Looks up by name and returns the first match, or null when nothing matches. A null
            // permission argument throws when its name is read.
            return PermissionsRepository.GetPermissions(permission.PermissionName).FirstOrDefault();
        }

        public virtual List<Permissions> GetPermissionsList(Permissions permission)
        {
            return PermissionsRepository.GetPermissions(null);
        }
    }

    /// <summary>
    /// 用户管理
    /// </summary>
    public class UserinfoService
    {
        public IAccountRepository AccountRepository { get; set; }

        public virtual List<UserInfo> GetUserList(UserInfo filter)
        {
            // A null filter is replaced by an empty UserInfo, so the repository always receives an
            // object.
            return AccountRepository.GetUserList(filter ?? new UserInfo());
        }

        /// <summary>
        /// 新用户：密码为账号的 MD5，初始、有效
        /// </summary>
        public virtual OperationResult InsertUserInfo(UserInfo info)
        {
            // A duplicate account ID is refused before a Guid is generated, so a refused insert
            // leaves info unchanged.
            if (AccountRepository.GetAccount(info.AccountID) != null)
                return new OperationResult(OperationResultType.Error, "账号已存在");
            // The new Guid is written back into info so the profile and account rows share it, and
            // it is returned as the result's payload.
            info.Guid = Guid.NewGuid().ToString();
            AccountRepository.InsertUser(info, new Accounts
            {
                AccountID = info.AccountID,
                Guid = info.Guid,
                Password = CryptCore.MD5(info.AccountID),
                IsActive = true,
                IsLocked = info.IsLocked,
                IsInitial = true,
                Updator = info.Updator,
                UpdateTime = info.UpdateTime
            });
            return new OperationResult(OperationResultType.Success, string.Empty, info.Guid);
        }

        public virtual OperationResult UpdateUserInfo(UserInfo info)
        {
            return Result(AccountRepository.UpdateUser(info));
        }

        /// <summary>
        /// 按所给 IsActive 设置账号有效（未给为无效）
        /// </summary>
        public virtual OperationResult DeleteUserInfo(List<UserInfo> users)
        {
            // The affected counts of all users are summed, and a user whose IsActive is null is
            // set inactive. For example, three users of whom two exist give 2 and a Success
            // result.
            return Result(users.Sum(u => AccountRepository.SetActive(u.AccountID, u.IsActive ?? false)));
        }

        public virtual OperationResult ResetPsw(List<Accounts> accounts)
        {
            // True selects the reset form of SetPassword. Counts are summed, so the call succeeds
            // if any account was updated.
            return Result(accounts.Sum(a => AccountRepository.SetPassword(a, true)));
        }

        public virtual OperationResult LockAccount(Accounts account)
        {
            return Result(AccountRepository.SetLocked(account, true));
        }

        public virtual OperationResult UnlockAccount(Accounts account)
        {
            return Result(AccountRepository.SetLocked(account, false));
        }

        /// <summary>
        /// Success carries the affected count as text, e.g. "3"; zero or less gives ValueNonExist
        /// with the message "0".
        /// </summary>
        private static OperationResult Result(int affected)
        {
            return affected > 0
                ? new OperationResult(OperationResultType.Success, affected.ToString())
                : new OperationResult(OperationResultType.ValueNonExist, "0");
        }
    }
}
