/*
 * Problem details body returned by the service, deserialized from JSON by the problem details
 * middleware.
 */
namespace Dalnonix.Cms.Preview1.Problems;

internal class ClientProblemDetails
{
    public int Status { get; set; }
    public string Title { get; set; } = "";
    public string? Detail { get; set; }
    public string? Code { get; set; }
    public IDictionary<string, IEnumerable<string>> Errors { get; init; } = new Dictionary<string, IEnumerable<string>>(StringComparer.Ordinal);

    internal string Message()
    {
        // Detail wins over Title, which defaults to an empty string.
        return Detail ?? Title;
    }
}
