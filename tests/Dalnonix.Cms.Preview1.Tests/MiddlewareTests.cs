/*
 * The service's version header and its problem+json replies, as the registered pipeline checks and
 * turns them into exceptions.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Dalnonix.Cms.Preview1.Pipeline;
using static Dalnonix.Cms.Preview1.Tests.FakeService;

namespace Dalnonix.Cms.Preview1.Tests;

public class MiddlewareTests
{
    /// <summary>
    /// Each call builds a new provider with only a service address, so no version or token state
    /// carries over between tests.
    /// </summary>
    private static IHttpPipeline Pipeline(FakeService service) =>
        Host(service, o => o.ServiceAddress = ServiceAddress).GetRequiredService<IHttpPipeline>();

    /// <summary>
    /// The cases are a different API name, an older preview1 contract than the client's 1.0.0, and
    /// a header with no version part. All of them throw InvalidOperationException rather than a
    /// CmsException.
    /// </summary>
    [Theory]
    [InlineData("other-1.0.0")]
    [InlineData("preview1-0.9.0")]
    [InlineData("preview1")]
    public async Task Version_OtherApiOrOlderContractOrBadFormat_Throws(string version)
    {
        var pipeline = Pipeline(new FakeService(_ => Reply(HttpStatusCode.OK, version: version)));

        await Assert.ThrowsAsync<InvalidOperationException>(() => Get(pipeline));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Version_MissingHeader_AsksTheInfoEndpointOnce(bool infoHasHeader)
    {
        // The GET reply never carries the header. When infoHasHeader is true, only the HEAD reply
        // from the info endpoint carries it.
        var service = new FakeService(request => Reply(HttpStatusCode.OK,
            version: infoHasHeader && request.Method == HttpMethod.Head ? "preview1-1.2.3" : null));
        var pipeline = Pipeline(service);

        if (infoHasHeader)
        {
            await Get(pipeline);
        }
        else
        {
            // With no header on either reply, the version cannot be learned, and the failure is a
            // CmsException.
            await Assert.ThrowsAsync<CmsException>(() => Get(pipeline));
        }
        // Assert.Single holds in both cases: exactly one HEAD is sent, to the info path under the
        // service address.
        var head = Assert.Single(service.Received, r => r.Request.Method == HttpMethod.Head);
        Assert.Equal("http://cms.test/_cms/preview1/info", head.Request.RequestUri?.ToString());
    }

    /// <summary>
    /// Status 404 maps to not found whatever the code is, and a 400 with code NotFound does too. A
    /// 409 becomes a conflict even though its code says InvalidModel. Unknown statuses and codes
    /// fall back to the base CmsException.
    /// </summary>
    [Theory]
    [InlineData(404, null, typeof(ResourceNotFoundException))]
    [InlineData(400, "NotFound", typeof(ResourceNotFoundException))]
    [InlineData(401, null, typeof(UnauthorizedException))]
    [InlineData(403, null, typeof(AccessDeniedException))]
    [InlineData(409, "InvalidModel", typeof(ConflictingResourceException))]
    [InlineData(400, "RestrictedResource", typeof(RestrictedResourceException))]
    [InlineData(500, null, typeof(CmsException))]
    [InlineData(400, null, typeof(CmsException))]
    public async Task Problem_BecomesTheExceptionForItsStatusAndCode(int status, string? code, Type expected)
    {
        // A null code is interpolated as an empty string, giving "code":"".
        var problem = $$"""{"status":{{status}},"title":"Title","detail":"Detail","code":"{{code}}"}""";
        var pipeline = Pipeline(new FakeService(_ => Reply((HttpStatusCode)status, problem, "application/problem+json")));

        // ThrowsAnyAsync accepts subclasses, so IsType below checks the exact type.
        var ex = await Assert.ThrowsAnyAsync<CmsException>(() => Get(pipeline));

        Assert.IsType(expected, ex);
        Assert.Contains("Detail", ex.Message);
    }

    [Fact]
    public async Task Problem_InvalidModel_CarriesTheFieldErrors()
    {
        // The errors object of the problem becomes the exception's ModelErrorDictionary, keyed by
        // field name.
        var problem = """{"status":400,"title":"Invalid","code":"InvalidModel","errors":{"key":["The key is required."]}}""";
        var pipeline = Pipeline(new FakeService(_ => Reply(HttpStatusCode.BadRequest, problem, "application/problem+json")));

        var ex = await Assert.ThrowsAsync<InvalidModelException>(() => Get(pipeline));

        Assert.Equal(["The key is required."], ex.Errors["key"]);
    }

    [Fact]
    public async Task NotFoundAllowed_IsHandedBack_PlainNotFoundAndServerErrors_Throw()
    {
        var problem = """{"status":404,"title":"Missing","code":"NotFound"}""";
        // Three paths are served. "/allowed" is a 404 problem, "/failing" is a 502 plain-text
        // reply, and anything else is a 404 with no body, meaning the endpoint does not exist.
        var pipeline = Pipeline(new FakeService(request => request.RequestUri?.AbsolutePath switch
        {
            "/allowed" => Reply(HttpStatusCode.NotFound, problem, "application/problem+json"),
            "/failing" => Reply(HttpStatusCode.BadGateway, "upstream down", "text/plain"),
            _ => Reply(HttpStatusCode.NotFound),
        }));

        Assert.Equal(HttpStatusCode.NotFound, (await Get(pipeline, "allowed", allowNotFound: true)).Message.StatusCode);
        // With no problem body and AllowNotFound unset, the message names the relative path as an
        // invalid endpoint.
        var notFound = await Assert.ThrowsAsync<CmsException>(() => Get(pipeline, "nowhere"));
        Assert.Equal("'/nowhere' is not a valid endpoint.", notFound.Message);
        var failing = await Assert.ThrowsAsync<CmsException>(() => Get(pipeline, "failing"));
        // The plain-text body of the 502 becomes the inner exception's message.
        Assert.Equal("upstream down", failing.InnerException?.Message);
    }
}
