/*
 * Registers and creates one HttpClient under a single private name, so the client configured
 * through the returned builder is the one the version check and token requests later create from
 * the factory.
 */
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.Cms.Preview1
{
    internal static class DalnonixCmsHttpClient
    {
        private const string HttpClientName = nameof(DalnonixCmsHttpClient);

        /// <summary>
        ///  Adds the named <see cref="HttpClient"/> and returns its builder.
        /// </summary>
        public static IHttpClientBuilder AddDalnonixCmsHttpClient(this IServiceCollection services) =>
            services.AddHttpClient(HttpClientName);

        public static HttpClient CreateDefaultClient(this IHttpClientFactory httpClientFactory) =>
            httpClientFactory.CreateClient(HttpClientName);
    }
}
