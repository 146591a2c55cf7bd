/*
 * Issues OAuth bearer tokens for the password grant by checking an account through a LoginService
 * resolved from the Web API configuration. GrantResourceOwnerCredentials calls SignIn, whose
 * OperationResult carries a short status code in Message and the identity in Append. On success
 * the identity becomes claims, and its JSON plus the message become ticket properties that
 * TokenEndpoint copies into the token response.
 */
using log4net;
using Microsoft.Owin.Security.OAuth;
using Evtaren.Api.Models;
using Evtaren.Core.Lib;
using Evtaren.Dao.Entity;
using Newtonsoft.Json;
using Software;
using Software.Auth;
using Software.Encrypt;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web.Http;

namespace Evtaren.Api
{
    class AuthorizationServerProvider : OAuthAuthorizationServerProvider
    {
        private static readonly ILog _log = log4net.LogManager.GetLogger(typeof(AuthorizationServerProvider));
        private HttpConfiguration _config;
        /// <summary>
        /// Fixed client id that ValidateClientAuthentication compares the request's client id with.
        /// </summary>
        private string _clientId = "client_id";

        public AuthorizationServerProvider(HttpConfiguration config)
        {
            _config = config;
        }

        public override Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            string clientId = string.Empty;
            string clientSecret = string.Empty;
            // Credentials may come from the Basic authorization header or from form fields; if
            // neither is present or the id differs, the context is left unvalidated.
            if (context.TryGetBasicCredentials(out clientId, out clientSecret) || context.TryGetFormCredentials(out clientId, out clientSecret))
            {
                if (clientId == _clientId)
                    context.Validated();
            }

            return Task.FromResult<object>(null);
        }

        public override async Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            OperationResult signinfo = SignIn(context.UserName, context.Password, context.Scope);
            // Any result other than Normal ends the grant with invalid_grant, using the SignIn
            // message code as the description.
            if (signinfo.ResultType != OperationResultType.Normal)
            {
                context.SetError("invalid_grant", signinfo.Message);
                return;
            }

            var identities = new ClaimsIdentity(context.Options.AuthenticationType);
            var userinfo = signinfo.Append as IdentityViewModel;
            if (userinfo == null)
            {
                context.SetError("invalid_grant", "The user info is null.");
                return;
            }

            if (!string.IsNullOrEmpty(userinfo.Role))
            {
                identities.AddClaim(new Claim(ClaimTypes.Role, userinfo.Role));
            }

            // Serialized once with the camel-case settings, so the UserData claim and the identity
            // property hold the same JSON.
            var userjson = JsonConvert.SerializeObject(userinfo, OwinStartup.DefaultJsonSerializerSettings);

            identities.AddClaim(new Claim(ClaimTypes.Name, context.UserName));
            identities.AddClaim(new Claim(ClaimTypes.NameIdentifier, userinfo.Guid));
            identities.AddClaim(new Claim(ClaimTypes.UserData, userjson));

            var properties = new Microsoft.Owin.Security.AuthenticationProperties(new Dictionary<string, string>
            {
                { "identity", userjson },
                { "message", signinfo.Message }
            });

            var ticket = new Microsoft.Owin.Security.AuthenticationTicket(identities, properties);
            context.Validated(ticket);
        }

        public override Task TokenEndpoint(OAuthTokenEndpointContext context)
        {
            // Every ticket property, including identity and message, becomes an extra field of the
            // JSON token response.
            foreach (KeyValuePair<string, string> property in context.Properties.Dictionary)
            {
                context.AdditionalResponseParameters.Add(property.Key, property.Value);
            }

            return Task.FromResult<object>(null);
        }

        /// <summary>
        /// Returns Normal with an IdentityViewModel only when the account exists, is active and is
        /// not locked, and the MD5 of the password matches the stored value; every other outcome
        /// returns a message code.
        /// </summary>
        private OperationResult SignIn(string username, string password, IList<string> scope = null)
        {
            try
            {
                // QueryAccount fills this through the out parameter; if it is null, no role claim
                // is added and Role becomes an empty string.
                int? role = null;
                var loginSvr = _config.DependencyResolver.GetService(typeof(LoginService)) as LoginService;
                Accounts accountinfo = loginSvr.QueryAccount(username, out role);

                if (accountinfo == null)
                    return new OperationResult(OperationResultType.QueryNull, "2");

                if (!accountinfo.IsActive.GetValueOrDefault())
                    return new OperationResult(OperationResultType.QueryNull, "7");

                if (accountinfo.IsLocked.GetValueOrDefault())
                    return new OperationResult(OperationResultType.QueryNull, "6");

                if (string.IsNullOrEmpty(password) || CryptCore.MD5(password) != accountinfo.Password)
                {
                    // A null role makes this comparison false, so only a role above StaffLogin
                    // triggers LockAccount here.
                    if (role > (int)RoleType.StaffLogin)
                        loginSvr.LockAccount(accountinfo.AccountID);

                    // Remaining attempts out of five use the count read before this failure:
                    // ErrorCount 3 gives "3+2", while 5 or more gives "6", the same code as a
                    // locked account.
                    int times = 5 - accountinfo.ErrorCount.GetValueOrDefault();
                    if (times <= 0)
                        return new OperationResult(OperationResultType.QueryNull, "6");
                    else
                        return new OperationResult(OperationResultType.QueryNull, "3+" + times);
                }
                else
                {
                    // Only the first scope value is checked; a match stores a DES-encrypted
                    // "username|-|password" string, and any other scope stores an empty string.
                    if ("Remember_Password".Equals(scope?.FirstOrDefault()))
                    {
                        var metadata = DESEncrypt.Encrypt(username + "|-|" + password);
                        loginSvr.RememberPsw(metadata);
                    }
                    else
                    {
                        loginSvr.RememberPsw(string.Empty);
                    }
                }

                // 密碼鍵入成功，若有錯誤紀錄則解鎖帳號
                if (accountinfo.ErrorCount > 0)
                    loginSvr.UnlockAccount(new Accounts
                    {
                        AccountID = accountinfo.AccountID,
                        UpdateTime = DateTime.Now
                    });

                // This status becomes the Message and reaches the client through the message
                // property; accounts flagged IsInitial get CompleteProfile.
                int initiationStatus = LoginInitiationStatus.Normal;
                if (accountinfo.IsInitial.GetValueOrDefault())
                    initiationStatus = LoginInitiationStatus.CompleteProfile;

                return new OperationResult(OperationResultType.Normal, initiationStatus.ToString(), new IdentityViewModel
                {
                    Guid = accountinfo.Guid,
                    Role = (role?.ToString() ?? string.Empty),
                    AccountId = accountinfo.AccountID
                });
            }
            catch (Exception ex)
            {
                // Any exception thrown during the checks is logged and turned into an Error result
                // with code "4", which the grant reports as invalid_grant.
                _log.Error("AuthorizationServerProvider:SignIn()", ex);
                return new OperationResult(OperationResultType.Error, "4");
            }
        }
    }
}
