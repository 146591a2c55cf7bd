// Stand-in for the Owin, Microsoft.Owin and Microsoft.Owin.Hosting packages, which are not served
// here: an app builder that chains middleware, a request context, and WebApp.Start, which serves a
// url with System.Net.HttpListener and runs each request through the middleware in order.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        /// <summary>
        /// Owin's real IAppBuilder.Use takes an object middleware plus arguments, and
        /// Microsoft.Owin adds this delegate form as an extension method; this stub has only the
        /// delegate form.
        /// </summary>
        IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> middleware);
    }
}

namespace Microsoft.Owin
{
    public struct PathString
    {
        public PathString(string value) { Value = value; }
        public string Value { get; }
    }

    public interface IOwinContext
    {
        OwinRequest Request { get; }
        OwinResponse Response { get; }
        T Get<T>(string key);
        IOwinContext Set<T>(string key, T value);
    }

    public class OwinRequest
    {
        public string Method { get; set; }
        public Uri Uri { get; set; }
        /// <summary>
        /// This is a plain string holding the whole absolute path, whereas Microsoft.Owin gives a
        /// PathString relative to PathBase.
        /// </summary>
        public string Path => Uri.AbsolutePath;
        public NameValueCollection Headers { get; set; } = new NameValueCollection();
        /// <summary>
        /// The body is read fully into a byte array before the pipeline runs, whereas in
        /// Microsoft.Owin it is a Stream.
        /// </summary>
        public byte[] Body { get; set; } = new byte[0];
        public IPrincipal User { get; set; }
    }

    public class OwinResponse
    {
        public int StatusCode { get; set; } = 200;
        public string ReasonPhrase { get; set; }
        public string ContentType { get; set; }
        public NameValueCollection Headers { get; } = new NameValueCollection();
        /// <summary>
        /// Output is buffered in a MemoryStream and sent only after the whole pipeline finishes,
        /// whereas in Katana hosts Body is the host's own output stream.
        /// </summary>
        public MemoryStream Body { get; } = new MemoryStream();

        public void Write(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            Body.Write(bytes, 0, bytes.Length);
        }
    }

    public class OwinContext : IOwinContext
    {
        private readonly Dictionary<string, object> _environment = new Dictionary<string, object>();
        public OwinRequest Request { get; } = new OwinRequest();
        public OwinResponse Response { get; } = new OwinResponse();

        public T Get<T>(string key)
        {
            return _environment.TryGetValue(key, out object value) ? (T)value : default(T);
        }

        public IOwinContext Set<T>(string key, T value)
        {
            _environment[key] = value;
            return this;
        }
    }

    /// <summary>An url-encoded form body.</summary>
    public class FormCollection
    {
        public const string ContextKey = "Microsoft.Owin.Form#collection";
        private readonly NameValueCollection _values;

        public FormCollection(string body)
        {
            _values = System.Web.HttpUtility.ParseQueryString(body ?? string.Empty, Encoding.UTF8);
        }

        public string Get(string key)
        {
            return _values[key];
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start<TStartup>(string url)
        {
            var app = new AppBuilder();
            typeof(TStartup).GetMethod("Configuration", new[] { typeof(global::Owin.IAppBuilder) })
                .Invoke(Activator.CreateInstance(typeof(TStartup)), new object[] { app });
            return new Server(url, app.Build());
        }

        private class AppBuilder : global::Owin.IAppBuilder
        {
            private readonly List<Func<IOwinContext, Func<Task>, Task>> _middleware = new List<Func<IOwinContext, Func<Task>, Task>>();

            public global::Owin.IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> middleware)
            {
                _middleware.Add(middleware);
                return this;
            }

            public Func<IOwinContext, Task> Build()
            {
                Func<IOwinContext, Task> app = context =>
                {
                    context.Response.StatusCode = 404;
                    return Task.FromResult(0);
                };
                foreach (var middleware in Enumerable.Reverse(_middleware))
                {
                    var next = app;
                    app = context => middleware(context, () => next(context));
                }
                return app;
            }
        }

        private class Server : IDisposable
        {
            private static readonly string[] _unsettable = { "Content-Length", "Content-Type", "Transfer-Encoding", "Connection", "Keep-Alive" };
            private readonly HttpListener _listener = new HttpListener();
            private readonly Func<IOwinContext, Task> _app;

            public Server(string url, Func<IOwinContext, Task> app)
            {
                _app = app;
                _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
                _listener.Start();
                Task.Run(Listen);
            }

            private async Task Listen()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    var ignored = Task.Run(() => Handle(context));
                }
            }

            private async Task Handle(HttpListenerContext listenerContext)
            {
                var context = new OwinContext();
                var response = listenerContext.Response;
                try
                {
                    var request = listenerContext.Request;
                    context.Request.Method = request.HttpMethod;
                    context.Request.Uri = request.Url;
                    context.Request.Headers = request.Headers;
                    using (var body = new MemoryStream())
                    {
                        request.InputStream.CopyTo(body);
                        context.Request.Body = body.ToArray();
                    }
                    await _app(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                try
                {
                    response.StatusCode = context.Response.StatusCode;
                    if (!string.IsNullOrEmpty(context.Response.ReasonPhrase))
                        response.StatusDescription = context.Response.ReasonPhrase;
                    if (context.Response.ContentType != null)
                        response.ContentType = context.Response.ContentType;
                    foreach (string name in context.Response.Headers)
                    {
                        if (!_unsettable.Contains(name, StringComparer.OrdinalIgnoreCase))
                            response.Headers[name] = context.Response.Headers[name];
                    }
                    var bytes = context.Response.Body.ToArray();
                    response.ContentLength64 = bytes.Length;
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                    response.Close();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    response.Abort();
                }
            }

            public void Dispose()
            {
                _listener.Stop();
                _listener.Close();
            }
        }
    }
}
