/*
 * Checks each response for a compatible service version after the rest of the pipeline has run. A
 * response carrying the version header is either accepted or rejected with an exception. One
 * without it triggers a single HEAD request to the service's info endpoint, and only if that
 * response also lacks the header is the service reported as unreachable. An incompatible version
 * therefore throws even when the original request succeeded.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dalnonix.Cms.Preview1.Pipeline;

namespace Dalnonix.Cms.Preview1
{
    internal sealed class ServiceVersionValidationClientMiddleware : HttpPipelineMiddleware
    {
        private const string ApiVersionDelimiter = "-";

        private static readonly Version MinContractVersion = new Version(1, 0);

        private readonly IHttpClientFactory _httpClientFactory;

        public ServiceVersionValidationClientMiddleware(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        public override async Task<HttpResponse> ProcessAsync(HttpRequest request, HttpPipelineDelegate next)
        {
            // The request is sent first and only the response is validated, so the request has
            // already reached the service when a version error is raised.
            var response = await next.Invoke(request);

            // If version validation failed, ping the service again to check if it supports the version header
            // Works around false positives from missing version header on long running requests like export/import
            if (!TryValidateVersion(response.Message) && request.Message.RequestUri is not null)
            {
                var httpClient = _httpClientFactory.CreateDefaultClient();
                using var head = new HttpRequestMessage(HttpMethod.Head, new Uri(request.Message.RequestUri, ServiceInfo.HealthCheckPath));
                using var headResponse = await httpClient.SendAsync(head, request.CancellationToken);

                // TryValidateVersion can throw here too, so an info response with an incompatible
                // header raises InvalidOperationException rather than CmsException.
                if (!TryValidateVersion(headResponse))
                {

                    throw new CmsException($"Unable to reach a valid service at '{request.Message.RequestUri}'. Please check your configuration.");
                }
            }

            // The original response is returned unchanged; the HEAD response is used only for its
            // headers.
            return response;
        }

        /// <summary>
        /// Returns false only when the header is absent; a present header either validates and
        /// returns true or throws. The API name must equal preview1 ignoring case, and the contract
        /// version must be at least 1.0, so preview1-0.9.0 throws.
        /// </summary>
        private static bool TryValidateVersion(HttpResponseMessage response)
        {
            if (response.Headers.TryGetValues(ServiceInfo.ServiceVersionHeader, out var versions))
            {
                if (TryParseVersionString(versions.FirstOrDefault(), out var apiVersion, out var contractVersion))
                {
                    if (!ServiceInfo.ApiVersion.Equals(apiVersion, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException($"The client version ({ServiceInfo.ApiVersion}) is not compatible with the version of the service ({apiVersion}) at the configured address.");
                    }

                    // Check that the service contract version is at least the minimum supported version
                    if (contractVersion < MinContractVersion)
                    {
                        var serviceContractVersion = contractVersion.ToString(contractVersion.Build < 0 ? 2 : 3); // just the {major}.{minor}[.{build}] part
                        var clientContractVersion = ServiceInfo.ContractVersion.ToString(3); // just the {major}.{minor}.{build} part
                        throw new InvalidOperationException($"The client version ({clientContractVersion}) is not compatible with the version of the service ({serviceContractVersion}) at the configured address.");
                    }

                    return true;
                }

                throw new InvalidOperationException($"The client version ({versions.FirstOrDefault()}) is not a valid format.");
            }

            return false;
        }

        private static bool TryParseVersionString(string? versionString, [MaybeNullWhen(false)] out string apiVersion, [MaybeNullWhen(false)] out Version contractVersion)
        {
            apiVersion = "";
            contractVersion = null;

            if (versionString is null)
            {
                return false;
            }
            // Exactly two parts require a single hyphen: preview1-1.2.3 gives preview1 and 1.2.3,
            // while a value with no hyphen or with two fails parsing and so throws.
            var parts = versionString.Split(ApiVersionDelimiter);
            if (parts.Length != 2)
            {
                return false;
            }
            if (!Version.TryParse(parts[1], out contractVersion))
            {
                return false;
            }
            apiVersion = parts[0];
            return true;
        }
    }
}
