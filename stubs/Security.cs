// Stand-in for Microsoft.Owin.Security, Microsoft.Owin.Security.OAuth and
// Microsoft.Owin.Security.Infrastructure, which are not served here: the authentication ticket, the
// OAuth token endpoint (password and refresh_token grants) and bearer authentication. Tickets are
// serialized and protected (AES-encrypted and HMAC-signed) with keys made for this process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Owin.Security
{
    public class AuthenticationProperties
    {
        public AuthenticationProperties(IDictionary<string, string> dictionary)
        {
            Dictionary = dictionary ?? new Dictionary<string, string>();
        }

        public IDictionary<string, string> Dictionary { get; }
        /// <summary>
        /// These two values are kept apart from Dictionary here; in Microsoft.Owin they are stored
        /// in it under the ".issued" and ".expires" keys.
        /// </summary>
        public DateTimeOffset? IssuedUtc { get; set; }
        public DateTimeOffset? ExpiresUtc { get; set; }
    }

    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties;
        }

        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }
    }

    /// <summary>Turns a ticket into an opaque token for one purpose, and back.</summary>
    internal static class TicketProtector
    {
        /// <summary>
        /// Both keys are drawn at random for each process, so every token issued before a restart
        /// can no longer be unprotected afterwards. Katana instead builds its token formats on a
        /// data protection provider.
        /// </summary>
        private static readonly byte[] _encryptionKey = RandomBytes(32);
        private static readonly byte[] _signingKey = RandomBytes(32);

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return bytes;
        }

        public static string Protect(AuthenticationTicket ticket, string purpose)
        {
            var json = new JObject
            {
                ["type"] = ticket.Identity.AuthenticationType,
                ["claims"] = new JArray(ticket.Identity.Claims.Select(c => new JArray(c.Type, c.Value))),
                ["properties"] = JObject.FromObject(ticket.Properties.Dictionary),
                ["issued"] = ticket.Properties.IssuedUtc?.UtcTicks,
                ["expires"] = ticket.Properties.ExpiresUtc?.UtcTicks
            };
            using (var aes = Aes.Create())
            using (var output = new MemoryStream())
            {
                aes.Key = _encryptionKey;
                output.Write(aes.IV, 0, aes.IV.Length);
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    var plain = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
                    crypto.Write(plain, 0, plain.Length);
                }
                var data = output.ToArray();
                return Convert.ToBase64String(data.Concat(Sign(data, purpose)).ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        /// <summary>Null when the token was not made by Protect for this purpose in this process.</summary>
        public static AuthenticationTicket Unprotect(string token, string purpose)
        {
            try
            {
                var text = token.Replace('-', '+').Replace('_', '/');
                var bytes = Convert.FromBase64String(text + new string('=', (4 - text.Length % 4) % 4));
                var data = bytes.Take(bytes.Length - 32).ToArray();
                if (data.Length < 32 || !Sign(data, purpose).SequenceEqual(bytes.Skip(data.Length)))
                    return null;
                using (var aes = Aes.Create())
                {
                    aes.Key = _encryptionKey;
                    aes.IV = data.Take(16).ToArray();
                    var plain = aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16);
                    var json = JObject.Parse(Encoding.UTF8.GetString(plain));
                    var identity = new ClaimsIdentity(json["claims"].Select(c => new Claim((string)c[0], (string)c[1])), (string)json["type"]);
                    var properties = new AuthenticationProperties(json["properties"].ToObject<Dictionary<string, string>>());
                    var issued = (long?)json["issued"];
                    var expires = (long?)json["expires"];
                    properties.IssuedUtc = issued.HasValue ? new DateTimeOffset(issued.Value, TimeSpan.Zero) : (DateTimeOffset?)null;
                    properties.ExpiresUtc = expires.HasValue ? new DateTimeOffset(expires.Value, TimeSpan.Zero) : (DateTimeOffset?)null;
                    return new AuthenticationTicket(identity, properties);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static byte[] Sign(byte[] data, string purpose)
        {
            using (var hmac = new HMACSHA256(_signingKey))
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(purpose).Concat(data).ToArray());
        }
    }
}

namespace Microsoft.Owin.Security.Infrastructure
{
    public interface IAuthenticationTokenProvider
    {
        Task CreateAsync(AuthenticationTokenCreateContext context);
        Task ReceiveAsync(AuthenticationTokenReceiveContext context);
    }

    public class AuthenticationTokenCreateContext
    {
        public AuthenticationTokenCreateContext(IOwinContext context, AuthenticationTicket ticket)
        {
            OwinContext = context;
            Ticket = ticket;
        }

        public IOwinContext OwinContext { get; }
        public AuthenticationTicket Ticket { get; }
        public string Token { get; private set; }

        public string SerializeTicket()
        {
            return TicketProtector.Protect(Ticket, "refresh_token");
        }

        public void SetToken(string token)
        {
            Token = token;
        }
    }

    public class AuthenticationTokenReceiveContext
    {
        public AuthenticationTokenReceiveContext(IOwinContext context, string token)
        {
            OwinContext = context;
            Token = token;
        }

        public IOwinContext OwinContext { get; }
        public OwinResponse Response => OwinContext.Response;
        public string Token { get; }
        public AuthenticationTicket Ticket { get; private set; }

        public void DeserializeTicket(string token)
        {
            Ticket = string.IsNullOrEmpty(token) ? null : TicketProtector.Unprotect(token, "refresh_token");
        }

        public void SetTicket(AuthenticationTicket ticket)
        {
            Ticket = ticket;
        }
    }
}

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthAuthorizationServerOptions
    {
        /// <summary>
        /// This stub never reads AllowInsecureHttp, so plain http requests reach the token endpoint
        /// whatever its value; Katana's server does not serve them when it is false.
        /// </summary>
        public bool AllowInsecureHttp { get; set; }
        public PathString TokenEndpointPath { get; set; }
        public TimeSpan AccessTokenExpireTimeSpan { get; set; } = TimeSpan.FromMinutes(20);
        public OAuthAuthorizationServerProvider Provider { get; set; } = new OAuthAuthorizationServerProvider();
        public IAuthenticationTokenProvider RefreshTokenProvider { get; set; }
        public string AuthenticationType { get; set; } = "Bearer";
    }

    /// <summary>
    /// This class is empty here: Katana's bearer options, such as the provider and the token
    /// format, are absent, and the bearer middleware below always reads tokens through
    /// TicketProtector.
    /// </summary>
    public class OAuthBearerAuthenticationOptions
    {
    }

    public class OAuthAuthorizationServerProvider
    {
        public virtual Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            return Task.FromResult(0);
        }

        public virtual Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            context.SetError("unsupported_grant_type");
            return Task.FromResult(0);
        }

        public virtual Task TokenEndpoint(OAuthTokenEndpointContext context)
        {
            return Task.FromResult(0);
        }
    }

    public abstract class BaseOAuthContext
    {
        protected BaseOAuthContext(IOwinContext context, OAuthAuthorizationServerOptions options, FormCollection form)
        {
            OwinContext = context;
            Options = options;
            Parameters = form;
        }

        public IOwinContext OwinContext { get; }
        public OAuthAuthorizationServerOptions Options { get; }
        public FormCollection Parameters { get; }
        public bool IsValidated { get; protected set; }
        public string Error { get; private set; }
        public string ErrorDescription { get; private set; }

        public void SetError(string error, string errorDescription = null)
        {
            Error = error;
            ErrorDescription = errorDescription;
            IsValidated = false;
        }
    }

    public class OAuthValidateClientAuthenticationContext : BaseOAuthContext
    {
        public OAuthValidateClientAuthenticationContext(IOwinContext context, OAuthAuthorizationServerOptions options, FormCollection form)
            : base(context, options, form) { }

        public bool TryGetBasicCredentials(out string clientId, out string clientSecret)
        {
            clientId = clientSecret = null;
            var header = OwinContext.Request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return false;
            try
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                int colon = pair.IndexOf(':');
                if (colon <= 0)
                    return false;
                clientId = pair.Substring(0, colon);
                clientSecret = pair.Substring(colon + 1);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        public bool TryGetFormCredentials(out string clientId, out string clientSecret)
        {
            clientId = Parameters.Get("client_id");
            clientSecret = Parameters.Get("client_secret");
            return !string.IsNullOrEmpty(clientId);
        }

        public bool Validated()
        {
            IsValidated = true;
            return true;
        }
    }

    public class OAuthGrantResourceOwnerCredentialsContext : BaseOAuthContext
    {
        public OAuthGrantResourceOwnerCredentialsContext(IOwinContext context, OAuthAuthorizationServerOptions options, FormCollection form)
            : base(context, options, form)
        {
            UserName = form.Get("username");
            Password = form.Get("password");
            Scope = (form.Get("scope") ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public string UserName { get; }
        public string Password { get; }
        public IList<string> Scope { get; }
        public AuthenticationTicket Ticket { get; private set; }

        public bool Validated(AuthenticationTicket ticket)
        {
            Ticket = ticket;
            IsValidated = true;
            return true;
        }
    }

    public class OAuthTokenEndpointContext
    {
        public OAuthTokenEndpointContext(AuthenticationTicket ticket)
        {
            Properties = ticket.Properties;
        }

        public AuthenticationProperties Properties { get; }
        public IDictionary<string, object> AdditionalResponseParameters { get; } = new Dictionary<string, object>();
    }
}

namespace Owin
{
    public static class OAuthAppBuilderExtensions
    {
        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            return app.Use(async (context, next) =>
            {
                if (context.Request.Method != "POST" || !string.Equals(context.Request.Path, options.TokenEndpointPath.Value, StringComparison.OrdinalIgnoreCase))
                {
                    await next();
                    return;
                }
                var form = new FormCollection(Encoding.UTF8.GetString(context.Request.Body));
                context.Set(FormCollection.ContextKey, form);

                var client = new OAuthValidateClientAuthenticationContext(context, options, form);
                await options.Provider.ValidateClientAuthentication(client);
                if (!client.IsValidated)
                {
                    WriteError(context, "invalid_client", client.ErrorDescription);
                    return;
                }

                AuthenticationTicket ticket;
                var grantType = form.Get("grant_type");
                // Only the password and refresh_token grants are handled; Katana also serves
                // authorization_code, client_credentials and custom grant types through the
                // provider.
                if (grantType == "password")
                {
                    var grant = new OAuthGrantResourceOwnerCredentialsContext(context, options, form);
                    await options.Provider.GrantResourceOwnerCredentials(grant);
                    if (!grant.IsValidated)
                    {
                        WriteError(context, grant.Error ?? "invalid_grant", grant.ErrorDescription);
                        return;
                    }
                    ticket = grant.Ticket;
                }
                else if (grantType == "refresh_token")
                {
                    // Without a RefreshTokenProvider the ticket stays null, so every refresh_token
                    // request gets invalid_grant. The provider's GrantRefreshToken step, which
                    // Katana runs at this point, does not exist in this stub.
                    var receive = new AuthenticationTokenReceiveContext(context, form.Get("refresh_token"));
                    if (options.RefreshTokenProvider != null)
                        await options.RefreshTokenProvider.ReceiveAsync(receive);
                    ticket = receive.Ticket;
                    if (ticket == null || ticket.Properties.ExpiresUtc <= DateTimeOffset.UtcNow)
                    {
                        WriteError(context, "invalid_grant", null);
                        return;
                    }
                }
                else
                {
                    WriteError(context, "unsupported_grant_type", null);
                    return;
                }

                ticket.Properties.IssuedUtc = DateTimeOffset.UtcNow;
                ticket.Properties.ExpiresUtc = DateTimeOffset.UtcNow.Add(options.AccessTokenExpireTimeSpan);
                var endpoint = new OAuthTokenEndpointContext(ticket);
                await options.Provider.TokenEndpoint(endpoint);

                var body = new JObject
                {
                    ["access_token"] = TicketProtector.Protect(ticket, "access_token"),
                    ["token_type"] = "bearer",
                    ["expires_in"] = (long)options.AccessTokenExpireTimeSpan.TotalSeconds
                };
                if (options.RefreshTokenProvider != null)
                {
                    var create = new AuthenticationTokenCreateContext(context, ticket);
                    await options.RefreshTokenProvider.CreateAsync(create);
                    if (!string.IsNullOrEmpty(create.Token))
                        body["refresh_token"] = create.Token;
                }
                foreach (var parameter in endpoint.AdditionalResponseParameters)
                    body[parameter.Key] = JToken.FromObject(parameter.Value);
                WriteJson(context, 200, body);
            });
        }

        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            return app.Use((context, next) =>
            {
                var header = context.Request.Headers["Authorization"];
                if (header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                {
                    var ticket = TicketProtector.Unprotect(header.Substring(7).Trim(), "access_token");
                    if (ticket != null && ticket.Properties.ExpiresUtc > DateTimeOffset.UtcNow)
                        context.Request.User = new ClaimsPrincipal(ticket.Identity);
                }
                return next();
            });
        }

        private static void WriteError(IOwinContext context, string error, string description)
        {
            var body = new JObject { ["error"] = error };
            if (description != null)
                body["error_description"] = description;
            WriteJson(context, 400, body);
        }

        private static void WriteJson(IOwinContext context, int status, JObject body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json;charset=UTF-8";
            context.Response.Write(body.ToString(Formatting.None));
        }
    }
}
