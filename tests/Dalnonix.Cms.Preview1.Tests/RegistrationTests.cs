/*
 * Registration, options from configuration and connection strings, and what the pipeline puts on
 * every request it sends.
 */
using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Dalnonix.Cms.DependencyInjection;
using Dalnonix.Cms.Preview1.Pipeline;
using static Dalnonix.Cms.Preview1.Tests.FakeService;

namespace Dalnonix.Cms.Preview1.Tests;

public class RegistrationTests
{
    [Fact]
    public void Registration_BindsTheSectionThenTheDelegate_AndRefusesNulls()
    {
        var services = new ServiceCollection();
        // The dalnonix:cms section supplies the service address and the client id.
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["dalnonix:cms:ServiceAddress"] = "http://config.test/",
            ["dalnonix:cms:Oauth:ClientId"] = "config-client",
        }).Build());

        // The delegate runs after the section is bound, so its address wins while the ClientId
        // from configuration survives. Asking for the name "any" shows that both apply to every
        // named option set.
        var builder = services.AddDalnonixCmsClientCorePreview1(o => o.ServiceAddress = ServiceAddress);
        var options = services.BuildServiceProvider().GetRequiredService<IOptionsMonitor<CmsClientOptions>>().Get("any");

        Assert.Equal(ServiceAddress, options.ServiceAddress);
        Assert.Equal("config-client", options.Oauth?.ClientId);
        Assert.Equal("DalnonixCmsHttpClient", builder.Name);
        // A null collection and a null delegate are each refused with ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => ((IServiceCollection)null!).AddDalnonixCmsClientCorePreview1(_ => { }));
        Assert.Throws<ArgumentNullException>(() => new ServiceCollection().AddDalnonixCmsClientCorePreview1(null!));
    }

    [Fact]
    public void BindConnectionString_SetsTheNamedKeys_AndKeepsTheOthers()
    {
        // Only the keys named in the string are overwritten, so ServiceAddress and the ActAs
        // "editor" remain.
        var options = new CmsClientOptions { ServiceAddress = ServiceAddress, Oauth = new OauthOptions { ActAs = "editor" } };

        // Keys with a colon reach the nested Oauth and OpenIdConnect options. The quoted secret
        // keeps its ';', giving "se;cret".
        options.BindConnectionString("Oauth:ClientId=app;Oauth:ClientSecret=\"se;cret\";OpenIdConnect:Authority=http://idp.test/");

        Assert.Equal(ServiceAddress, options.ServiceAddress);
        Assert.Equal(("app", "se;cret", "editor"), (options.Oauth.ClientId, options.Oauth.ClientSecret, options.Oauth.ActAs));
        Assert.Equal(new Uri("http://idp.test/"), options.OpenIdConnect?.Authority);
    }

    [Fact]
    public async Task Send_RebasesRelativeUris_AddsHeaders_AndUsesTheNamedOptions()
    {
        var service = new FakeService(_ => Reply(HttpStatusCode.OK));
        using var provider = Host(service, o => o.ServiceAddress = new Uri("http://cms.test/api/"),
            services => services.Configure<CmsClientOptions>("other", o => o.ServiceAddress = new Uri("http://other.test/")));
        var pipeline = provider.GetRequiredService<IHttpPipeline>();
        var withAccept = new HttpRequestMessage(HttpMethod.Get, new Uri("items/2", UriKind.Relative));
        // An Accept the caller sets is kept; only a request without one gets application/json.
        withAccept.Headers.Accept.ParseAdd("text/plain");

        await Get(pipeline, "items/1");
        await pipeline.ProcessAsync(new HttpRequest(withAccept) { ClientName = "other" });

        var (first, second) = (service.Received[0].Request, service.Received[1].Request);
        Assert.Equal("http://cms.test/api/items/1", first.RequestUri?.ToString());
        Assert.Equal("DalnonixSDK/preview1-1.0.0 (.NET)", first.Headers.UserAgent.ToString());
        Assert.Equal("application/json", first.Headers.Accept.ToString());
        Assert.Equal("http://other.test/items/2", second.RequestUri?.ToString());
        Assert.Equal("text/plain", second.Headers.Accept.ToString());
    }
}
