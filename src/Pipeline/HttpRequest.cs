/*
 * A request on its way through the pipeline: the caller's message and choices, plus the named
 * client's options and the cancellation token that the pipeline stamps on it for the middleware.
 */
namespace Dalnonix.Cms.Preview1.Pipeline;

public class HttpRequest
{
    public HttpRequest(HttpRequestMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        Message = message;
    }

    public HttpRequestMessage Message { get; }

    /// <summary>
    /// The name of the CmsClientOptions to use; null selects the default options.
    /// </summary>
    public string? ClientName { get; init; }

    /// <summary>
    /// When set, a 404 problem response is handed back instead of thrown.
    /// </summary>
    public bool AllowNotFound { get; init; }

    public CmsClientOptions Options { get; internal set; } = new();

    public CancellationToken CancellationToken { get; internal set; }
}
