/*
 * Error code and description of an OAuth token endpoint error response, bound by their JSON names.
 */
using System.Text.Json.Serialization;

namespace Dalnonix.Cms.Preview1.Security;

internal readonly record struct TokenError
{
    [JsonPropertyName("error")]
    public string Error { get; init; }

    [JsonPropertyName("error_description")]
    public string ErrorDescription { get; init; }
}
