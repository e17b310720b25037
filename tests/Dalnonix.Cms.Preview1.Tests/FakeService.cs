/*
 * Plays the CMS service in memory as the named client's primary handler: each request is answered
 * by the test's function and recorded with its body. Host registers the client as a host does.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Dalnonix.Cms.DependencyInjection;
using Dalnonix.Cms.Preview1.Pipeline;

namespace Dalnonix.Cms.Preview1.Tests;

/// <summary>
/// The test's reply function answers each request only after the request and its body are added to
/// Received, so Received keeps them in arrival order. That order includes the token, discovery and
/// HEAD requests the pipeline sends by itself, and a request with no content is recorded with an
/// empty body.
/// </summary>
internal sealed class FakeService(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
{
    public static readonly Uri ServiceAddress = new("http://cms.test/");

    public List<(HttpRequestMessage Request, string Body)> Received { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Received.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
        return reply(request);
    }

    /// <summary>
    /// A null body leaves Content unset. The default version header lets the pipeline's version
    /// check pass, and a null version leaves the header out, which the tests use to make the
    /// pipeline query the info endpoint.
    /// </summary>
    public static HttpResponseMessage Reply(HttpStatusCode status, string? body = null, string mediaType = "application/json", string? version = "preview1-1.0.0")
    {
        var response = new HttpResponseMessage(status);
        if (body is not null)
        {
            response.Content = new StringContent(body, Encoding.UTF8, mediaType);
        }
        if (version is not null)
        {
            response.Headers.Add("opti-api-version", version);
        }
        return response;
    }

    /// <summary>
    /// The empty configuration means only the options delegate sets anything. Because this handler
    /// replaces the primary one, every request of the named client reaches service. The more
    /// callback runs after registration, so it can add named options such as "other".
    /// </summary>
    public static ServiceProvider Host(FakeService service, Action<CmsClientOptions> options, Action<IServiceCollection>? more = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        services.AddDalnonixCmsClientCorePreview1(options).ConfigurePrimaryHttpMessageHandler(() => service);
        more?.Invoke(services);
        return services.BuildServiceProvider();
    }

    public static Task<HttpResponse> Get(IHttpPipeline pipeline, string path = "_cms/preview1/contenttypes", bool allowNotFound = false) =>
        pipeline.ProcessAsync(new HttpRequest(new HttpRequestMessage(HttpMethod.Get, new Uri(path, UriKind.Relative))) { AllowNotFound = allowNotFound });
}
