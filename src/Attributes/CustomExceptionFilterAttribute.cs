/*
 * Turns unhandled Web API action exceptions into responses. A NotImplementedException becomes a
 * bare 501. Any other exception is logged with the request method and URI, then returned as HTTP
 * 202 with a JSON OperationResult of type ServerException that carries the exception message, so
 * callers must read ResultType rather than the status code.
 */
using log4net;
using Software;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web;
using System.Web.Http.Filters;

namespace Evtaren.Api.Attributes
{
  public class CustomExceptionFilterAttribute : ExceptionFilterAttribute
  {
    private static readonly ILog _log = LogManager.GetLogger(typeof(CustomExceptionFilterAttribute));

    public override void OnException(HttpActionExecutedContext context)
    {
      if (context.Exception is NotImplementedException)
      {
        context.Response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
      }
      else
      {
        _log.Error(string.Format("{0}|{1} - ERROR:", context.Request.Method, context.Request.RequestUri),
                   context.Exception);
        context.Response = new HttpResponseMessage(HttpStatusCode.Accepted)
        {
          Content = new ObjectContent(typeof(OperationResult), new OperationResult()
          {
            ResultType = OperationResultType.ServerException,
            Message = context.Exception.Message
          }, new JsonMediaTypeFormatter())
        };
      }
    }
  }
}
