/*
 * A stand-in for the Dalnonix CMS service and its OpenID Connect provider, not the service itself.
 * It serves, in memory, only what the client library calls: the info endpoint, the OAuth token
 * endpoint, an OpenID Connect discovery document with its token endpoint, and content types behind
 * bearer tokens. Clients, ApiVersion and TokenLifetimeSeconds come from appsettings.json and can be
 * overridden on the command line. Start it with:
 *   dotnet run --project stubs/CmsService -- --urls http://127.0.0.1:5080
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

var app = WebApplication.CreateBuilder(args).Build();
var config = app.Configuration;
var tokens = new ConcurrentDictionary<string, (string Identity, DateTimeOffset Expires)>(StringComparer.Ordinal);
var contentTypes = new ConcurrentDictionary<string, ContentType>(StringComparer.Ordinal);

app.Use(async (context, next) =>
{
    if (config["ApiVersion"] is { Length: > 0 } apiVersion)
    {
        context.Response.Headers["opti-api-version"] = apiVersion;
    }
    await next(context);
});

app.MapMethods("/_cms/preview1/info", ["GET", "HEAD"], () => Results.Ok());

app.MapPost("/_cms/preview1/oauth/token", (TokenRequest body) =>
    IssueToken(body.GrantType, body.ClientId, body.ClientSecret, body.ActAs));

app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
{
    var issuer = $"{request.Scheme}://{request.Host}/";
    return Results.Json(new { issuer, token_endpoint = issuer + "connect/token" });
});

app.MapPost("/connect/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    return IssueToken(form["grant_type"], form["client_id"], form["client_secret"], null);
});

// The filter looks the caller up once and keeps the identity for the endpoint in Items.
var contentTypesApi = app.MapGroup("/_cms/preview1/contenttypes").AddEndpointFilter(async (context, next) =>
{
    if (Caller(context.HttpContext) is not { } caller)
    {
        return Problem(StatusCodes.Status401Unauthorized, "Unauthorized", "A valid bearer token is required.");
    }
    context.HttpContext.Items["caller"] = caller;
    return await next(context);
});

contentTypesApi.MapGet("", () => Results.Json(contentTypes.Values.OrderBy(type => type.Key, StringComparer.Ordinal)));

contentTypesApi.MapGet("/{key}", (string key) =>
    contentTypes.TryGetValue(key, out var type) ? Results.Json(type) : NotFound(key));

contentTypesApi.MapPost("", (HttpContext context, ContentTypeInput input) =>
{
    var errors = new Dictionary<string, string[]>();
    if (string.IsNullOrEmpty(input.Key))
    {
        errors["key"] = ["The key is required."];
    }
    if (string.IsNullOrEmpty(input.BaseType))
    {
        errors["baseType"] = ["The base type is required."];
    }
    if (errors.Count > 0)
    {
        return Results.ValidationProblem(errors, "The content type is not valid.", title: "Invalid model",
            extensions: new Dictionary<string, object?> { ["code"] = "InvalidModel" });
    }

    var type = new ContentType(input.Key!, input.BaseType!, (string)context.Items["caller"]!);
    return contentTypes.TryAdd(type.Key, type)
        ? Results.Created($"/_cms/preview1/contenttypes/{type.Key}", type)
        : Problem(StatusCodes.Status409Conflict, "Conflict", $"A content type with the key '{type.Key}' already exists.");
});

contentTypesApi.MapDelete("/{key}", (string key) =>
    contentTypes.TryRemove(key, out _) ? Results.NoContent() : NotFound(key));

app.Run();

// RFC 6749 section 4.4 and 5: a known client with the client_credentials grant gets a new random
// token that remembers its identity and expiry; anything else gets the error of section 5.2.
IResult IssueToken(string? grantType, string? clientId, string? clientSecret, string? actAs)
{
    if (string.IsNullOrEmpty(grantType) || string.IsNullOrEmpty(clientId))
    {
        return TokenError(StatusCodes.Status400BadRequest, "invalid_request", "grant_type and client_id are required.");
    }
    if (config.GetSection("Clients")[clientId] is not { } secret || secret != clientSecret)
    {
        return TokenError(StatusCodes.Status401Unauthorized, "invalid_client", "The client id or secret is not valid.");
    }
    if (grantType != "client_credentials")
    {
        return TokenError(StatusCodes.Status400BadRequest, "unsupported_grant_type", $"The grant type '{grantType}' is not supported.");
    }

    var lifetime = config.GetValue<int>("TokenLifetimeSeconds");
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = (string.IsNullOrEmpty(actAs) ? clientId : actAs, DateTimeOffset.UtcNow.AddSeconds(lifetime));
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = lifetime });
}

IResult TokenError(int status, string error, string description) =>
    Results.Json(new { error, error_description = description }, statusCode: status);

// The identity of the request's bearer token, or null when it has none that is known and unexpired.
string? Caller(HttpContext context)
{
    var authorization = context.Request.Headers.Authorization.ToString();
    return authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) &&
        tokens.TryGetValue(authorization["Bearer ".Length..].Trim(), out var token) &&
        token.Expires > DateTimeOffset.UtcNow
            ? token.Identity
            : null;
}

IResult NotFound(string key) =>
    Problem(StatusCodes.Status404NotFound, "NotFound", $"No content type with the key '{key}' exists.");

IResult Problem(int status, string code, string detail) =>
    Results.Problem(detail, statusCode: status, title: code, extensions: new Dictionary<string, object?> { ["code"] = code });

record TokenRequest(
    [property: JsonPropertyName("grant_type")] string? GrantType,
    [property: JsonPropertyName("client_id")] string? ClientId,
    [property: JsonPropertyName("client_secret")] string? ClientSecret,
    [property: JsonPropertyName("act_as")] string? ActAs);

record ContentTypeInput(string? Key, string? BaseType);

record ContentType(string Key, string BaseType, string CreatedBy);
