/*
 * Castle interceptor attached to the Service classes: it runs the target call, and if the call
 * throws, logs the declaring type and method signature, then rethrows.
 */
using Castle.DynamicProxy;
using log4net;
using System;

namespace Evtaren.Api.Modules
{
    /// <summary>
    /// 执行Service时，可对异常信息进行拦截
    /// </summary>
    public class InvokeLog : IInterceptor
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(InvokeLog));

        public void Intercept(IInvocation invoke)
        {
            try
            {
                invoke.Proceed();
            }
            catch (Exception x)
            {
                //写入日志文档
                _log.Error(invoke.Method.DeclaringType.FullName + "|" + invoke.Method.ToString() + " - ERROR:", x);
                // A bare throw keeps the original stack trace for callers.
                throw;
            }
        }
    }
}
