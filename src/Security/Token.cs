/*
 * Token endpoint response; Expires is not read from the response but set after parsing, from
 * ExpiresIn.
 */
using System.Text.Json.Serialization;

namespace Dalnonix.Cms.Preview1.Security;

internal readonly record struct Token
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; init; }

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; init; }

    public DateTimeOffset Expires { get; init; }
}
