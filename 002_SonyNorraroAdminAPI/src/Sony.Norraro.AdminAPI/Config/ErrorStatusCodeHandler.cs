/*
 * Replaces Nancy's default error pages with JSON bodies of the form {message}. Nancy first asks
 * HandlesStatusCode, which is true only for 500, 404, 400 and 401, and then calls Handle to swap
 * in the JSON response with the same status code.
 */
using Nancy;
using Nancy.ErrorHandling;
using Nancy.Extensions;
using Nancy.Responses;

using System.Web;

namespace Sony.Norraro.AdminAPI.Config
{
    public class ErrorStatusCodeHandler : IStatusCodeHandler
    {
        public void Handle(HttpStatusCode statusCode, NancyContext context)
        {
            switch (statusCode)
            {
                case HttpStatusCode.NotFound:
                    context.Response = new JsonResponse(new StatusMessage
                    {
                        Message = "Resource not found."
                    }, new DefaultJsonSerializer()).WithStatusCode(statusCode);
                    break;

                case HttpStatusCode.InternalServerError:
                    context.Response = new JsonResponse(new StatusMessage
                    {
                        Message = GetErrorMessage(context)
                    }, new DefaultJsonSerializer()).WithStatusCode(statusCode);
                    break;

                case HttpStatusCode.BadRequest:
                    context.Response = new JsonResponse(new StatusMessage
                    {
                        Message = context.Response.ReasonPhrase ?? "Bad request"
                    }, new DefaultJsonSerializer()).WithStatusCode(statusCode);
                    break;

                case HttpStatusCode.Unauthorized:
                    context.Response = new JsonResponse(new StatusMessage
                    {
                        Message = "Unauthorized"
                    }, new DefaultJsonSerializer()).WithStatusCode(statusCode);
                    break;

                case HttpStatusCode.Forbidden:
                    break;

                case HttpStatusCode.PaymentRequired:
                    break;
            }
        }

        /// <summary>
        /// Detail is shown only when running under ASP.NET with custom errors off. With no
        /// HttpContext, or with custom errors on, the message is generic.
        /// </summary>
        private string GetErrorMessage(NancyContext context)
        {
            if (HttpContext.Current == null || HttpContext.Current.IsCustomErrorEnabled)
            {
                return "An internal error occurred.";
            }
            // Shows the full text of the inner exception, or null when there is no stored
            // exception or no inner one.
            return context.GetException()?.InnerException?.ToString();
        }

        public bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context)
        {
            switch (statusCode)
            {
                case HttpStatusCode.InternalServerError:
                case HttpStatusCode.NotFound:
                case HttpStatusCode.BadRequest:
                case HttpStatusCode.Unauthorized:
                    return true;
            }
            return false;
        }
    }

    public class StatusMessage
    {
        public string Message { get; set; }
    }
}
