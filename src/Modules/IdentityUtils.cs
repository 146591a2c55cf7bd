/*
 * Helpers that read the signed-in user from a Web API request. The identity lives as JSON in the
 * first UserData claim of an authenticated ClaimsIdentity. GetIdentity and UserData<T> return null
 * or default at the first missing link, and otherwise deserialize that JSON. Other helpers decode
 * a Base64 Authorization parameter and pick out the first model-validation error message.
 */
using Microsoft.AspNet.Identity;
using Newtonsoft.Json;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Web.Http.Controllers;
using System.Web.Http.ModelBinding;

namespace Evtaren.Api.Modules
{
    internal static class IdentityUtils
    {
        public static Identity GetIdentity(this HttpRequestContext context)
        {
            return GetIdentity(context.Principal);
        }

        public static Identity GetIdentity(this IPrincipal principal)
        {
            if (principal is null)
            {
                return null;
            }

            if (principal.Identity is null)
            {
                return null;
            }

            if (!principal.Identity.IsAuthenticated)
            {
                return null;
            }

            // Only a claims-based identity can carry the UserData claim, so any other kind of
            // identity yields null.
            if (!(principal.Identity is ClaimsIdentity claims))
            {
                return null;
            }

            Claim claim = claims.FindFirst(ClaimTypes.UserData);
            if (claim is null)
            {
                return null;
            }

            // Malformed claim JSON throws here instead of returning null.
            return JsonConvert.DeserializeObject<Identity>(claim.Value);
        }

        /// <summary>
        /// Runs the same checks as GetIdentity but deserializes into a subtype such as
        /// IdentityViewModel, so extra claim fields like errorCount are kept.
        /// </summary>
        public static T UserData<T>(this HttpRequestContext src) where T : Identity
        {
            IPrincipal principal = src.Principal;
            if (principal is null)
            {
                return default(T);
            }

            if (principal.Identity is null)
            {
                return default(T);
            }

            if (!principal.Identity.IsAuthenticated)
            {
                return default(T);
            }

            if (!(principal.Identity is ClaimsIdentity claims))
            {
                return default(T);
            }

            Claim claim = claims.FindFirst(ClaimTypes.UserData);
            if (claim is null)
            {
                return default(T);
            }

            return JsonConvert.DeserializeObject<T>(claim.Value);
        }

        public static string GetUserId(this HttpRequestContext context)
        {
            // Reads the user id through ASP.NET Identity's GetUserId extension; Principal and its
            // Identity must both be non-null here.
            return context.Principal.Identity.GetUserId();
        }

        public static string GetAuthorization(this HttpRequestMessage request)
        {
            var header = request.Headers.Authorization;
            if (header is null)
            {
                return null;
            }

            string scheme = header.Scheme;
            string parameter = header.Parameter;
            // Both parts must be present, and the scheme's value is not checked. For example,
            // Basic dXNlcjpwYXNz yields user:pass.
            if (string.IsNullOrEmpty(scheme) || string.IsNullOrEmpty(parameter))
            {
                return null;
            }

            try
            {
                return Encoding.UTF8.GetString(System.Convert.FromBase64String(parameter));
            }
            catch
            {
                // Invalid Base64 throws a FormatException, which is reported as null.
                return null;
            }
        }

        /// <summary>
        /// 返回一个字符串
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        public static string GetErrorMessage(this ModelStateDictionary src)
        {
            string result = string.Empty;
            if (!src.IsValid)
            {
                // Takes the first error across all model entries, which is the attribute's
                // ErrorMessage key (such as valid_message2). The result is empty when the model is
                // valid, and null if it is invalid but holds no error entries.
                result = src.Values.SelectMany(x => x.Errors).Select(x => x.ErrorMessage).FirstOrDefault();
            }

            return result;
        }
    }
}
