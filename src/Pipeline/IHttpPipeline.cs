/*
 * What a caller resolves to send a request through the middleware chain to the service.
 */
namespace Dalnonix.Cms.Preview1.Pipeline;

public interface IHttpPipeline
{
    Task<HttpResponse> ProcessAsync(HttpRequest request, CancellationToken cancellationToken = default);
}
