/*
 * Hands Web API its assembly list by returning the default resolver's result unchanged.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Web.Http.Dispatcher;

namespace Evtaren.Api
{
    class AssembliesResolver : DefaultAssembliesResolver
    {
        public override ICollection<Assembly> GetAssemblies()
        {
            return base.GetAssemblies();
        }
    }
}
