/*
 * Base for pipeline steps, each receiving the request and a delegate to the rest of the chain.
 * BuildPipeline wraps from last to first, so for [A, B] the result is A around B around the send;
 * an empty list returns the send delegate itself.
 */
namespace Dalnonix.Cms.Preview1.Pipeline;

internal abstract class HttpPipelineMiddleware
{
    public abstract Task<HttpResponse> ProcessAsync(HttpRequest request, HttpPipelineDelegate next);

    internal static HttpPipelineDelegate BuildPipeline(
        HttpPipelineDelegate sendRequest,
        params HttpPipelineMiddleware[] middleware)
    {
        ArgumentNullException.ThrowIfNull(sendRequest);

        HttpPipelineDelegate next = sendRequest;

        for (var i = middleware.Length - 1; i >= 0; --i)
        {
            next = Wrap(middleware[i], next);
        }

        return next;

        static HttpPipelineDelegate Wrap(HttpPipelineMiddleware mw, HttpPipelineDelegate next)
            => (HttpRequest ctx) => mw.ProcessAsync(ctx, next);
    }
}
