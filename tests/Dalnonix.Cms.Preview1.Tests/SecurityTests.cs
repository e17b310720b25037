/*
 * Bearer tokens from the service's OAuth endpoint, with impersonation, and from an OpenID Connect
 * provider, and the errors when none can be had.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Dalnonix.Cms.Preview1.Pipeline;
using Dalnonix.Cms.Preview1.Security;
using static Dalnonix.Cms.Preview1.Tests.FakeService;

namespace Dalnonix.Cms.Preview1.Tests;

/// <summary>
/// Every test builds its own provider, so token caches start empty.
/// </summary>
public class SecurityTests
{
    /// <summary>
    /// ActAs "editor" is the identity used when no impersonation scope is current.
    /// </summary>
    private static readonly OauthOptions Credentials = new() { ClientId = "app", ClientSecret = "secret", ActAs = "editor" };

    [Fact]
    public async Task Oauth_TokenBecomesTheBearer_CachedPerIdentity_FromActAsOrTheScope()
    {
        // Each token request raises issued, so the first token is token1 and the second is token2,
        // and the bearer shows which request produced it.
        var issued = 0;
        var service = new FakeService(request => request.RequestUri?.AbsolutePath == "/_cms/preview1/oauth/token"
            ? Reply(HttpStatusCode.OK, $$"""{"access_token":"token{{++issued}}","expires_in":3600}""")
            : Reply(HttpStatusCode.OK));
        using var provider = Host(service, o => { o.ServiceAddress = ServiceAddress; o.Oauth = Credentials; });
        var pipeline = provider.GetRequiredService<IHttpPipeline>();

        // The first two GETs share the identity editor, so only one token is requested and the
        // second GET reuses the cached token.
        await Get(pipeline);
        await Get(pipeline);
        // Inside the "admin" scope the identity differs, so a second token is requested and the
        // cached editor token is not used.
        using (provider.GetRequiredService<IImpersonationScopeFactory>().CreateScope("admin"))
        {
            await Get(pipeline);
        }

        // Exactly two POSTs are made. Each sends the client credentials as JSON, with act_as taken
        // from the options or from the scope.
        Assert.Equal(
            [
                """{"grant_type":"client_credentials","client_id":"app","client_secret":"secret","act_as":"editor"}""",
                """{"grant_type":"client_credentials","client_id":"app","client_secret":"secret","act_as":"admin"}""",
            ],
            service.Received.Where(r => r.Request.Method == HttpMethod.Post).Select(r => r.Body));
        Assert.Equal(
            ["Bearer token1", "Bearer token1", "Bearer token2"],
            service.Received.Where(r => r.Request.Method == HttpMethod.Get).Select(r => r.Request.Headers.Authorization?.ToString()));
    }

    [Fact]
    public async Task Oauth_ErrorReply_BecomesCmsExceptionWithItsDescription()
    {
        // Every request gets the OAuth error reply, including the token request.
        var service = new FakeService(_ => Reply(HttpStatusCode.Unauthorized, """{"error":"invalid_client","error_description":"Unknown client."}"""));
        using var provider = Host(service, o => { o.ServiceAddress = ServiceAddress; o.Oauth = Credentials; });

        var ex = await Assert.ThrowsAsync<CmsException>(() => Get(provider.GetRequiredService<IHttpPipeline>()));

        // The message is a fixed prefix followed by the reply's error_description.
        Assert.Equal("Unable to obtain an access token: Unknown client.", ex.Message);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task OpenIdConnect_TokenEndpointFromDiscovery_OrCmsExceptionWithoutIt(bool servesDiscovery)
    {
        // Discovery is looked up under the authority path, and the token endpoint comes from the
        // document, not from the authority. Without discovery the request falls through to 404.
        var service = new FakeService(request => request.RequestUri?.AbsolutePath switch
        {
            "/idp/.well-known/openid-configuration" when servesDiscovery =>
                Reply(HttpStatusCode.OK, """{"issuer":"http://cms.test/idp/","token_endpoint":"http://cms.test/idp/token"}"""),
            "/idp/token" => Reply(HttpStatusCode.OK, """{"access_token":"oidc","expires_in":3600}"""),
            "/_cms/preview1/contenttypes" => Reply(HttpStatusCode.OK),
            _ => Reply(HttpStatusCode.NotFound),
        });
        using var provider = Host(service, o =>
        {
            o.ServiceAddress = ServiceAddress;
            o.OpenIdConnect = new() { Authority = new Uri("http://cms.test/idp/"), ClientId = "app", ClientSecret = "secret", Scope = "cms" };
        });
        // The task starts before the branch and is awaited in either branch.
        var send = Get(provider.GetRequiredService<IHttpPipeline>());

        if (!servesDiscovery)
        {
            var ex = await Assert.ThrowsAsync<CmsException>(() => send);
            // A discovery document that cannot be had becomes a CmsException that names the OpenID
            // Connect configuration.
            Assert.Contains("OpenID Connect configuration", ex.Message);
            return;
        }
        await send;
        var (tokenRequest, body) = service.Received.Single(r => r.Request.Method == HttpMethod.Post);
        Assert.Equal("http://cms.test/idp/token", tokenRequest.RequestUri?.ToString());
        // The token request is form-encoded with client credentials, grant type and scope, not
        // JSON.
        Assert.Equal("client_id=app&client_secret=secret&grant_type=client_credentials&scope=cms", body);
        // The last request is the content-types GET, sent with the token from the discovered
        // endpoint.
        Assert.Equal("Bearer oidc", service.Received.Last().Request.Headers.Authorization?.ToString());
    }
}
