/*
 * Builds the OWIN pipeline: routes and Autofac are set up on one HttpConfiguration, then an OAuth
 * authorization server at /api/token, then bearer-token authentication, and finally Web API. The
 * same configuration goes to AuthorizationServerProvider, which resolves LoginService from its
 * dependency resolver during sign-in. DefaultJsonSerializerSettings supplies the camel-case names
 * and fixed date format used for the user JSON in issued tokens.
 */
using log4net;
using Microsoft.Owin.Security.OAuth;
using Evtaren.Api.Modules;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Owin;
using System;
using System.Collections.Generic;
using System.Web.Http;

namespace Evtaren.Api
{
    public class OwinStartup
    {
        public static readonly string RouteName = "DefaultApi";

        protected HttpConfiguration Config { get; private set; }

        public virtual void Configuration(IAppBuilder app)
        {
            var config = new HttpConfiguration();

            config.UseRoutes();
            config.UseAutofac(app);

            var OAuthOptions = new OAuthAuthorizationServerOptions
            {
                AllowInsecureHttp = true,
                TokenEndpointPath = new Microsoft.Owin.PathString("/api/token"),
                AccessTokenExpireTimeSpan = TimeSpan.FromHours(24),
                Provider = new AuthorizationServerProvider(config),
                RefreshTokenProvider = new RefreshTokenProvider()
            };
            // The OAuth middleware is registered before UseWebApi, so token requests and bearer
            // authentication are handled before requests reach controllers.
            app.UseOAuthAuthorizationServer(OAuthOptions);

            app.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions());

            //這要在Middleware模組中使用。
            app.UseWebApi(config);

            // Set last, so Config stays null until Configuration has finished.
            Config = config;
        }

        public static JsonSerializerSettings DefaultJsonSerializerSettings
        {
            get
            {
                // A new settings object is built on every access, so a caller that changes it does
                // not affect other callers.
                JsonSerializerSettings config = new JsonSerializerSettings
                {
                    ContractResolver = new CamelCasePropertyNamesContractResolver(),
                    Converters = new List<JsonConverter>
                    {
                        new IsoDateTimeConverter
                        {
                            DateTimeFormat = "yyyy-MM-dd HH:mm:ss"
                        }
                    },
                    PreserveReferencesHandling = PreserveReferencesHandling.None,
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                };

                return config;
            }
        }
    }
}
