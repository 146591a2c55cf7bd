/*
 * An action filter that runs after each decorated Web API action and builds a TraceViewModel from
 * the signed-in user, HTTP method, controller, action and the attribute's Message. It attaches
 * either the thrown exception or, for non-GET calls, the response body. It then writes the trace
 * to the journal log and passes it to OperationService as an operation record at the configured
 * Level.
 */
using log4net;
using Evtaren.Core.Lib;
using Evtaren.Core.Lib.Models;
using Evtaren.Logging;
using Software;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Web.Http.Filters;

namespace Evtaren.Api.Attributes
{
  public class TraceAttribute : ActionFilterAttribute
  {
    private static readonly ILog _log = Journal.Log;

    /// <summary>
    /// Actions whose non-OperationResult response bodies are not read into the trace.
    /// </summary>
    private static readonly string[] _skips = {
            "GetOriginalImageWithRoi"
        };

    public string Message { get; set; }
    public Journal.Level Level { get; set; } = Journal.Level.Operation;

    public override void OnActionExecuted(HttpActionExecutedContext context)
    {
      base.OnActionExecuted(context);

      var traceModel = new TraceViewModel();
      var principal = context.ActionContext.RequestContext.Principal;
      if (principal != null && principal.Identity != null && principal.Identity.IsAuthenticated)
      {
        traceModel.Username = principal.Identity.Name;
        // This is a static field, so every OperationService instance sees the most recently traced
        // authenticated name.
        OperationService.userName = traceModel.Username;
      }

      traceModel.Message = Message;
      traceModel.Method = context.Request.Method.Method;
      traceModel.Action = context.ActionContext.ActionDescriptor.ActionName;
      traceModel.Controller = context.ActionContext.ControllerContext.ControllerDescriptor.ControllerName;
      if (context.Exception != null)
      {
        _log.Error(traceModel, context.Exception);
        traceModel.Exception = context.Exception;
      }
      else if (context.Response != null)
      {
        // GET responses are never recorded; for them only the user, method, controller and action
        // are traced.
        if (!traceModel.Method.Equals("GET"))
        {
          var objContent = context.Response.Content as ObjectContent<OperationResult>;
          if (objContent != null)
          {
            traceModel.Response = objContent.Value;
          }
          else
          {
            if (_skips.Contains(traceModel.Action))
            {
              //  不记录
            }
            else
            {
              // This blocks until the body is read as a string; a null Content leaves Response
              // null.
              var value = context.Response.Content?.ReadAsStringAsync().Result;
              traceModel.Response = value;
            }
          }
        }
      }

      _log.Debug(traceModel);

      // Each call creates its own OperationService, converts the trace using Level, and then calls
      // Flush followed by ExecuteLogs.
      var service = new OperationService();
      service.Flush(traceModel.ToOperation(Level));
      service.ExecuteLogs();
    }
  }
}
