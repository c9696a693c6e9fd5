// Stand-in for the maker's shared library (Cloud.Dralenex.Shared): turns an HttpException thrown
// further down the pipeline into its status code with the message as a text/plain body.
using Cloud.Dralenex.Shared.Web.Exceptions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Cloud.Dralenex.Shared.Web.Middlewares;

public static class HttpExceptionMiddleware {
    /// <summary>
    /// Answers an <see cref="HttpException"/> with its status code and message. Any other exception
    /// goes through <paramref name="map"/>; a null answer rethrows it unchanged.
    /// </summary>
    public static IApplicationBuilder UseHttpException(this IApplicationBuilder app, Func<Exception, HttpException?> map) {
        return app.Use(async (context, next) => {
            try {
                await next(context);
            } catch (Exception exception) {
                var httpException = exception as HttpException ?? map(exception);
                if (httpException is null || context.Response.HasStarted) {
                    throw;
                }
                context.Response.Clear();
                context.Response.StatusCode = httpException.StatusCode;
                context.Response.ContentType = "text/plain; charset=utf-8";
                await context.Response.WriteAsync(httpException.Message, context.RequestAborted);
            }
        });
    }
}
