/*
 * The standalone pipeline that runs without dependency injection.
 */
using System.Net;
using Dalnonix.Cms.Preview1.Pipeline;
using static Dalnonix.Cms.Preview1.Tests.FakeService;

namespace Dalnonix.Cms.Preview1.Tests;

public class HttpPipelineTests
{
    [Fact]
    public async Task Create_NeedsAnAddress_SendsThroughTheMiddleware_AndRefusesAfterDispose()
    {
        // No ServiceAddress is set, so Create refuses the options with ArgumentException before
        // anything is sent.
        Assert.Throws<ArgumentException>(() => HttpPipeline.Create(new HttpClient(), new CmsClientOptions()));

        // POST plays the OAuth token endpoint, and every other request gets a 404 problem.
        var service = new FakeService(request => request.Method == HttpMethod.Post
            ? Reply(HttpStatusCode.OK, """{"access_token":"standalone","expires_in":3600}""")
            : Reply(HttpStatusCode.NotFound, """{"status":404,"title":"Missing"}""", "application/problem+json"));
        var options = new CmsClientOptions { ServiceAddress = ServiceAddress, Oauth = new() { ClientId = "app", ClientSecret = "secret" } };
        var pipeline = HttpPipeline.Create(new HttpClient(service), options);

        // The GET carries the bearer obtained from the POST, and its 404 problem becomes
        // ResourceNotFoundException.
        await Assert.ThrowsAsync<ResourceNotFoundException>(() => Get(pipeline));
        Assert.Equal("Bearer standalone", service.Received.Last().Request.Headers.Authorization?.ToString());

        // This overload takes no client. Once the pipeline is disposed, sending through it throws
        // ObjectDisposedException.
        var owning = HttpPipeline.Create(options);
        ((IDisposable)owning).Dispose();
        await Assert.ThrowsAsync<ObjectDisposedException>(() => Get(owning));
    }
}
