/*
 * Resolves the help page route for the base help controller. The constructor prepares route values
 * with area "Help" and the HttpRoute key set to true, and HelpRoute uses them with the OwinStartup
 * route name to build a virtual path. It returns an empty string when no route matches.
 */
using System.Web.Http;
using WebApi.HelpPage.Controllers;
using System.Web.Http.Routing;
using System.Net.Http;

namespace Evtaren.Api.Controllers
{
    public class HelpController : HelpControllerBase
    {
        private readonly HttpRouteValueDictionary m_HelpRouteValues;


        #region Constructor
        public HelpController()
        {
            m_HelpRouteValues = new HttpRouteValueDictionary(new { area = "Help" });
            m_HelpRouteValues.Add(HttpRoute.HttpRouteKey, value: true);
        }
        #endregion


        #region Override Property
        protected override string HelpRoute
        {
            get
            {
                IHttpVirtualPathData virtualPathData = this.Configuration
                    .Routes.GetVirtualPath(new HttpRequestMessage(),
                    OwinStartup.RouteName, m_HelpRouteValues);

                if (virtualPathData == null)
                {
                    return string.Empty;
                }

                return virtualPathData.VirtualPath;
            }
        }
        #endregion
    }
}
