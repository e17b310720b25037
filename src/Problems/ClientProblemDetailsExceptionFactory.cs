/*
 * Registry mapping a problem code to a factory that builds a custom exception. The problem details
 * middleware consults it before its own status-based mapping, and registrations are process-wide.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Dalnonix.Cms.Preview1.Problems;

/// <summary>
/// Tries to convert a problem returned from one of the content apis into an exception.
/// </summary>
internal static class ClientProblemDetailsExceptionFactory
{
    /// <summary>
    /// Static and concurrent, so all pipelines share the mappings and they may change while
    /// requests run; keys compare case-sensitively.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Func<ClientProblemDetails, Exception?>> Mappings = new();

    /// <summary>
    /// Tries to convert a problem returned from one of the content apis into an exception.
    /// </summary>
    /// <param name="details">The problem details received.</param>
    /// <param name="exception">The corresponding exception if one is defined for the problem.</param>
    /// <returns><c>true</c> if a corresponding exception was found and returned; otherwise, <c>false</c>.</returns>
    public static bool TryGetException(ClientProblemDetails details, [NotNullWhen(true)] out Exception? exception)
    {
        exception = null;

        if (string.IsNullOrEmpty(details.Code))
        {
            return false;
        }

        if (Mappings.TryGetValue(details.Code, out var factory))
        {
            exception = factory(details);
            // A factory may decline by returning null, in which case the caller falls back to its
            // status-based mapping.
            return exception is not null;
        }

        return false;
    }

    public static void SetMapping(string problemCode, Func<ClientProblemDetails, Exception?> factory)
    {
        // Replaces any factory already registered for the code.
        Mappings[problemCode] = factory;
    }

    public static void AddMapping(string problemCode, Func<ClientProblemDetails, Exception?> factory)
    {
        // Keeps an existing factory; the new one is ignored when the code is already registered.
        Mappings.TryAdd(problemCode, factory);
    }

    public static void Remove(string problemCode)
    {
        Mappings.Remove(problemCode, out _);
    }

    public static void Clear()
    {
        Mappings.Clear();
    }
}
