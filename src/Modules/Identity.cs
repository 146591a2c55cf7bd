/*
 * Minimal login identity with Guid, AccountId and Role, all virtual so subclasses can override
 * them.
 */
using System;

namespace Evtaren.Api.Modules
{
    /// <summary>
    /// 用户登录身份类
    /// </summary>
    internal class Identity
    {
        public virtual string Guid { get; set; }
        public virtual string AccountId { get; set; }
        public virtual string Role { get; set; }
    }
}
