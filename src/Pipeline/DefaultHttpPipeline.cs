/*
 * Default pipeline that builds its middleware chain once in the constructor and ends it with the
 * actual HTTP send. Each call stamps the request with the named client's options and the
 * cancellation token, which the middleware and the send step read from the request.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using Microsoft.Extensions.Options;

namespace Dalnonix.Cms.Preview1.Pipeline;

internal class DefaultHttpPipeline : IHttpPipeline
{
    private readonly HttpPipelineDelegate _middlewarePipeline;
    private readonly IOptionsMonitor<CmsClientOptions> _options;

    private static readonly ProductInfoHeaderValue UserAgentHeaderProduct =
        new("DalnonixSDK", ServiceInfo.CombinedApiVersion);

    private static readonly ProductInfoHeaderValue UserAgentHeaderComment = new("(.NET)");
    private static readonly MediaTypeWithQualityHeaderValue AcceptHeader = new("application/json");

    public DefaultHttpPipeline(
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<CmsClientOptions> options,
        IEnumerable<HttpPipelineMiddleware> pipelineMiddleware)
    {
        ArgumentNullException.ThrowIfNull(httpClientFactory);
        ArgumentNullException.ThrowIfNull(pipelineMiddleware);

        _options = options;

        _middlewarePipeline = HttpPipelineMiddleware.BuildPipeline(
            request => SendRequestAsync(httpClientFactory, request),
            pipelineMiddleware.ToArray());
    }

    public async Task<HttpResponse> ProcessAsync(
        HttpRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Options are looked up per call by the request's client name, so different named clients
        // can share one pipeline.
        request.Options = _options.Get(request.ClientName);
        request.CancellationToken = cancellationToken;
        return await _middlewarePipeline(request);
    }

    [SuppressMessage(
        "Reliability",
        "CA2000: Dispose objects before losing scope",
        Justification = "responseMessage is not in fact disposed, but rather returned.")]
    private static async Task<HttpResponse> SendRequestAsync(
        IHttpClientFactory httpClientFactory,
        HttpRequest request)
    {
        var client = DalnonixCmsHttpClient.CreateDefaultClient(httpClientFactory);

        var requestMsg = request.Message;
        var baseAddress = request.Options.ServiceAddress;
        if (baseAddress is not null)
        {
            // Only relative URIs are rebased: a service address ending in /api/ and a request for
            // items/1 give .../api/items/1, while absolute URIs are sent as given.
            if (requestMsg.RequestUri?.IsAbsoluteUri == false)
            {
                request.Message.RequestUri = new(baseAddress, requestMsg.RequestUri);
            }
        }

        requestMsg.Headers.UserAgent.Add(UserAgentHeaderProduct);
        requestMsg.Headers.UserAgent.Add(UserAgentHeaderComment);

        // A caller-supplied Accept header is kept; JSON is added only when none is set.
        if (!requestMsg.Headers.Accept.Any())
        {
            requestMsg.Headers.Accept.Add(AcceptHeader);
        }

        var responseMsg = await client.SendAsync(requestMsg, request.CancellationToken);
        // The response message is handed back undisposed, and whoever receives the HttpResponse
        // owns it.
        return new(responseMsg);
    }
}
