/*
 * Startup extensions for a Web API host running on OWIN. UseAutofac builds one Autofac container
 * and hands it to both the Web API dependency resolver and the OWIN pipeline. UseRoutes sets up
 * assembly discovery, routes, the global exception filter, optional XML help docs and JSON output
 * settings, then freezes the configuration. Services resolved from the container are class
 * proxies, so their virtual calls pass through InvokeLog.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Web.Http;
using Autofac;
using Autofac.Integration.WebApi;
using Owin;
using Autofac.Integration.Owin;
using Autofac.Extras.DynamicProxy;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Converters;
using WebApi.HelpPage;
using Evtaren.Api.Attributes;
using System.Web.Http.Dispatcher;
using System.IO;

namespace Evtaren.Api.Modules
{
    public static class HCExtend
    {
        /// <summary>
        /// InvokeLog is registered under this key and InterceptedBy looks it up by the same key, so
        /// the two must match.
        /// </summary>
        private const string INTERCEPT = "INTERCEPT";

        /// <summary>
        /// webapi 启用Autofac进行依赖注入
        /// </summary>
        /// <param name="config"></param>
        /// <param name="app"></param>
        public static void UseAutofac(this HttpConfiguration config, IAppBuilder app)
        {
            var builder = new ContainerBuilder();

            //注册WebApi控制器下所有继承ApiController 的类。
            builder.RegisterApiControllers(Assembly.GetExecutingAssembly()).PropertiesAutowired();

            //注册Services程序集
            builder.RegisterType<InvokeLog>().Named<Castle.DynamicProxy.IInterceptor>(INTERCEPT);
            // Assemblies are loaded by name at startup, and a missing one throws here. Class
            // proxies intercept only virtual members of the Service classes. PreserveSetValues
            // leaves properties that already hold values untouched during autowiring.
            builder.RegisterAssemblyTypes(Assembly.Load("Evtaren.Core.Lib"))
                .Where(x => x.IsClass && x.IsPublic && x.Name.EndsWith("Service"))
                .AsSelf().PropertiesAutowired(PropertyWiringOptions.PreserveSetValues).InstancePerDependency()
                .EnableClassInterceptors().InterceptedBy(INTERCEPT);
            // Repositories resolve only through their interfaces, and each consumer gets a new
            // instance.
            builder.RegisterAssemblyTypes(Assembly.Load("Evtaren.Dao.MySQL"))
              .Where(x => x.IsClass && x.IsPublic && x.Name.EndsWith("Repository"))
              .AsImplementedInterfaces().InstancePerDependency();

            var container = builder.Build();
            // From here on, controllers and their dependencies are resolved from this container on
            // each request.
            config.DependencyResolver = new AutofacWebApiDependencyResolver(container);

            app.UseAutofacMiddleware(container);
            //这个UseAutofacWebApi要放在最后，好像和api会冲突
            app.UseAutofacWebApi(config);

        }

        /// <summary>
        /// webapi 样式约束，角色鉴权等
        /// </summary>
        /// <param name="config"></param>
        public static void UseRoutes(this HttpConfiguration config)
        {
            // Controllers are found through AssembliesResolver instead of the default resolver, so
            // routing depends on the assemblies it returns.
            config.Services.Replace(typeof(IAssembliesResolver), new AssembliesResolver());

            // 配置和服务
            // Web API 路由
            config.MapHttpAttributeRoutes();
            // Attribute routes are mapped first and take precedence. Otherwise api/patient/5 maps
            // to the Patient controller with id 5, and api/patient works with id left out.
            config.Routes.MapHttpRoute(
                name: OwinStartup.RouteName,
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            //注册全局异常
            config.Filters.Add(new CustomExceptionFilterAttribute());

            //获取项目文件路径
            string xmlpath = GetXmlHelpFile();
            // GetXmlHelpFile returns an empty string when no file is found, which File.Exists
            // reports as false, so the help page then runs without XML docs.
            if (File.Exists(xmlpath))
            {
                config.SetDocumentationProvider(new XmlDocumentationProvider(xmlpath));
            }

            //返回的json中属性使用驼峰格式
            config.Formatters.JsonFormatter.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();

            //此操作设置Web API方法返回的JSON数据中，任何DateTime对象的打印格式。
            config.Formatters.JsonFormatter.SerializerSettings.Converters.Add(new IsoDateTimeConverter
            {
                DateTimeFormat = "yyyy-MM-dd HH:mm:ss"
            });

            //当JSON.NET发现“PreserveReferencesHandling”配置设置为“PreserveReferencesHandling.None”时，即不序列化对象的引用，
            //那么有可能检测到重复的对象引用，因此=》检测到重复的对象引用
            //当“ReferenceLoopHandling”序列化设置为“ReferenceLoopHandling.Ignore”后解决。
            config.Formatters.JsonFormatter.SerializerSettings.PreserveReferencesHandling = PreserveReferencesHandling.None;
            // Ignore skips a property that points back to an object already being serialized,
            // instead of throwing.
            config.Formatters.JsonFormatter.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;

            // 使上面的配置操作生效
            config.EnsureInitialized();
        }

        private static string GetXmlHelpFile()
        {
            // The application base directory is checked first, then its bin subfolder; if neither
            // holds the file, an empty string is returned.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evtaren.Api.xml");

            if (!File.Exists(path)) //如果不存在，就去bin目录下边再找
            {
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "Evtaren.Api.xml");
                if (!File.Exists(path))
                    path = string.Empty;
            }
            return path;
        }
    }
}
