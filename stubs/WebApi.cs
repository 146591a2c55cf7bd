// Stand-in for Microsoft.AspNet.WebApi.Owin, Autofac.Integration.WebApi, Autofac.Integration.Owin,
// Autofac.Extras.DynamicProxy, WebApi.HelpPage and Microsoft.AspNet.Identity, which are not served
// here: the Web API middleware, the Autofac request scope and class interceptors (over Castle's
// ProxyGenerator), the help page and GetUserId.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Description;
using System.Web.Http.Dependencies;
using System.Web.Http.Hosting;
using System.Web.Http.Routing;
using System.Xml.Linq;
using System.Xml.XPath;
using Autofac.Builder;
using Autofac.Features.Scanning;
using Autofac.Integration.WebApi;
using Castle.DynamicProxy;
using Microsoft.Owin;

namespace Owin
{
    public static class WebApiAppBuilderExtensions
    {
        internal const string OwinContextKey = "MS_OwinContext";

        /// <summary>Hands each request to Web API and copies its answer back.</summary>
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration config)
        {
            var invoker = new HttpMessageInvoker(new HttpServer(config), true);
            // Unlike Web API's OWIN middleware, which passes a 404 for an unmatched route on to
            // the next middleware and uses the request's cancellation token, this stub never calls
            // next and sends with CancellationToken.None, so middleware added after it does not
            // run for these requests.
            return app.Use(async (context, next) =>
            {
                var request = new HttpRequestMessage(new HttpMethod(context.Request.Method), context.Request.Uri)
                {
                    Content = new ByteArrayContent(context.Request.Body)
                };
                foreach (string name in context.Request.Headers)
                {
                    var values = context.Request.Headers.GetValues(name);
                    if (!request.Headers.TryAddWithoutValidation(name, values))
                        request.Content.Headers.TryAddWithoutValidation(name, values);
                }
                request.Properties[OwinContextKey] = context;
                request.SetRequestContext(new HttpRequestContext
                {
                    Configuration = config,
                    Principal = context.Request.User,
                    Url = new UrlHelper(request),
                    VirtualPathRoot = "/"
                });

                using (var response = await invoker.SendAsync(request, CancellationToken.None))
                {
                    context.Response.StatusCode = (int)response.StatusCode;
                    context.Response.ReasonPhrase = response.ReasonPhrase;
                    foreach (var header in response.Headers)
                        context.Response.Headers[header.Key] = string.Join(",", header.Value);
                    if (response.Content != null)
                    {
                        context.Response.ContentType = response.Content.Headers.ContentType?.ToString();
                        var bytes = await response.Content.ReadAsByteArrayAsync();
                        context.Response.Body.Write(bytes, 0, bytes.Length);
                    }
                }
            });
        }
    }
}

namespace Autofac.Integration.Owin
{
    public static class AutofacAppBuilderExtensions
    {
        internal const string LifetimeScopeKey = "autofac:OwinLifetimeScope";

        /// <summary>Gives each request a lifetime scope of its own, disposed after it.</summary>
        public static global::Owin.IAppBuilder UseAutofacMiddleware(this global::Owin.IAppBuilder app, ILifetimeScope container)
        {
            return app.Use(async (context, next) =>
            {
                using (var scope = container.BeginLifetimeScope("AutofacWebRequest"))
                {
                    context.Set<ILifetimeScope>(LifetimeScopeKey, scope);
                    await next();
                }
            });
        }

        /// <summary>Web API takes each request's services from the request's lifetime scope.</summary>
        public static global::Owin.IAppBuilder UseAutofacWebApi(this global::Owin.IAppBuilder app, HttpConfiguration config)
        {
            config.MessageHandlers.Insert(0, new RequestScopeHandler());
            return app;
        }

        private class RequestScopeHandler : DelegatingHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var scope = (request.Properties.TryGetValue(global::Owin.WebApiAppBuilderExtensions.OwinContextKey, out object context) ? context as IOwinContext : null)?.Get<ILifetimeScope>(LifetimeScopeKey);
                if (scope != null)
                    request.Properties[HttpPropertyKeys.DependencyScope] = new AutofacWebApiDependencyResolver(scope);
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}

namespace Autofac.Integration.WebApi
{
    public static class RegistrationExtensions
    {
        public static IRegistrationBuilder<object, ScanningActivatorData, DynamicRegistrationStyle> RegisterApiControllers(this ContainerBuilder builder, params Assembly[] controllerAssemblies)
        {
            return builder.RegisterAssemblyTypes(controllerAssemblies)
                .Where(t => typeof(ApiController).IsAssignableFrom(t) && !t.IsAbstract && t.Name.EndsWith("Controller"));
        }
    }

    public class AutofacWebApiDependencyResolver : IDependencyResolver
    {
        private readonly ILifetimeScope _scope;

        public AutofacWebApiDependencyResolver(ILifetimeScope container)
        {
            _scope = container;
        }

        public object GetService(Type serviceType)
        {
            return _scope.ResolveOptional(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            return ((IEnumerable)_scope.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType))).Cast<object>();
        }

        public IDependencyScope BeginScope()
        {
            return new AutofacWebApiDependencyResolver(_scope.BeginLifetimeScope("AutofacWebRequest"));
        }

        public void Dispose()
        {
            _scope.Dispose();
        }
    }
}

namespace Autofac.Extras.DynamicProxy
{
    public static class RegistrationExtensions
    {
        private const string InterceptorsKey = "Autofac.Extras.DynamicProxy.InterceptorNames";
        private static readonly ProxyGenerator _generator = new ProxyGenerator();

        /// <summary>
        /// Each instance is replaced by a class proxy over it, so the interceptors named by
        /// InterceptedBy see the calls of its virtual members.
        /// </summary>
        public static IRegistrationBuilder<TLimit, TActivatorData, TStyle> EnableClassInterceptors<TLimit, TActivatorData, TStyle>(this IRegistrationBuilder<TLimit, TActivatorData, TStyle> registration)
        {
            // Autofac's class interceptors build a proxy subclass in place of the instance. This
            // stub instead wraps the finished instance in a proxy that uses it as the target, so
            // calls the object makes on itself skip the interceptors. Interceptors are also looked
            // up only by name.
            return registration.OnActivating(e =>
            {
                var names = e.Component.Metadata.TryGetValue(InterceptorsKey, out object value) ? (string[])value : new string[0];
                var interceptors = names.Select(name => e.Context.ResolveNamed<IInterceptor>(name)).ToArray();
                e.ReplaceInstance(_generator.CreateClassProxyWithTarget(e.Instance.GetType(), e.Instance, interceptors));
            });
        }

        public static IRegistrationBuilder<TLimit, TActivatorData, TStyle> InterceptedBy<TLimit, TActivatorData, TStyle>(this IRegistrationBuilder<TLimit, TActivatorData, TStyle> registration, params string[] interceptorServiceNames)
        {
            return registration.WithMetadata(InterceptorsKey, interceptorServiceNames);
        }
    }
}

namespace WebApi.HelpPage
{
    /// <summary>Reads the summaries of the XML documentation file that the compiler writes.</summary>
    public class XmlDocumentationProvider : IDocumentationProvider
    {
        private readonly XDocument _document;

        public XmlDocumentationProvider(string documentPath)
        {
            _document = XDocument.Load(documentPath);
        }

        public string GetDocumentation(HttpControllerDescriptor controllerDescriptor)
        {
            // Controller, parameter and response documentation give null in this stub, while the
            // help page's provider reads those entries from the same file.
            return null;
        }

        public string GetDocumentation(HttpActionDescriptor actionDescriptor)
        {
            var method = (actionDescriptor as ReflectedHttpActionDescriptor)?.MethodInfo;
            if (method == null)
                return null;
            // Overloads are not told apart here: the first member whose name equals this name, or
            // starts with it plus an opening parenthesis, wins. The help page's provider matches
            // on the full parameter signature.
            string name = "M:" + method.DeclaringType.FullName + "." + method.Name;
            return _document.XPathSelectElements("/doc/members/member").FirstOrDefault(m =>
            {
                var memberName = (string)m.Attribute("name");
                return memberName == name || memberName.StartsWith(name + "(");
            })?.Element("summary")?.Value.Trim();
        }

        public string GetDocumentation(HttpParameterDescriptor parameterDescriptor)
        {
            return null;
        }

        public string GetResponseDocumentation(HttpActionDescriptor actionDescriptor)
        {
            return null;
        }
    }

    public static class HelpPageConfigurationExtensions
    {
        public static void SetDocumentationProvider(this HttpConfiguration config, IDocumentationProvider documentationProvider)
        {
            config.Services.Replace(typeof(IDocumentationProvider), documentationProvider);
        }
    }
}

namespace WebApi.HelpPage.Controllers
{
    /// <summary>GET api/help: the routes that the API explorer knows, with their documentation.</summary>
    public abstract class HelpControllerBase : ApiController
    {
        protected abstract string HelpRoute { get; }

        [HttpGet, ApiExplorerSettings(IgnoreApi = true)]
        public HttpResponseMessage Index()
        {
            var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>API</title></head><body><h1>API</h1><table>");
            foreach (var description in Configuration.Services.GetApiExplorer().ApiDescriptions.OrderBy(d => d.RelativePath))
            {
                html.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", description.HttpMethod,
                    Encode(description.RelativePath), Encode(description.Documentation));
            }
            html.Append("</table></body></html>");
            return new HttpResponseMessage { Content = new StringContent(html.ToString(), Encoding.UTF8, "text/html") };
        }

        private static string Encode(string text)
        {
            return text?.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }
    }
}

namespace Microsoft.AspNet.Identity
{
    public static class IdentityExtensions
    {
        public static string GetUserId(this IIdentity identity)
        {
            return (identity as ClaimsIdentity)?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        }
    }
}
