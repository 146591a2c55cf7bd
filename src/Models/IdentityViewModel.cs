/*
 * Login identity with an added error count; Guid and AccountId are overridden only to pin their
 * JSON names.
 */
using System;
using Newtonsoft.Json;

namespace Evtaren.Api.Models
{
    /// <summary>
    /// 用户登录身份类
    /// </summary>
    internal class IdentityViewModel : Modules.Identity
    {
        [JsonProperty("guid")]
        public override string Guid { get; set; }
        [JsonProperty("accountId")]
        public override string AccountId { get; set; }
        [JsonProperty("errorCount")]
        public int ErrorCount { get; set; }
    }
}
