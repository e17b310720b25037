/*
 * Supplies bearer tokens obtained with the OAuth client credentials grant from an OpenID Connect
 * provider. The constructor reads the options once and, when an authority is set, builds a
 * configuration manager that downloads the provider's discovery document. GetTokenAsync returns a
 * cached token for the client id while it is unexpired. Otherwise it takes a semaphore, checks the
 * cache again, resolves the token endpoint from the discovery document, posts the client
 * credentials and caches the result with an absolute expiry. When the options lack an authority,
 * client id, secret or scope, it returns an empty string.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Dalnonix.Cms.Preview1.Pipeline;

namespace Dalnonix.Cms.Preview1.Security;

internal sealed class OpenIdConnectTokenHandler : IDisposable
{
    private readonly CmsClientOptions _options;
    private readonly ConfigurationManager<OpenIdConnectConfiguration>? _configurationManager;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Cached tokens, keyed by client id with ordinal comparison; an entry stays after it expires
    /// and is overwritten by the next fetch.
    /// </summary>
    private readonly ConcurrentDictionary<string, Token> _cachedTokens = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _lock = new(1);
    /// <summary>
    /// Upper bound on waiting for the semaphore; when it elapses, WaitAsync returns false and the
    /// fetch proceeds without holding the lock.
    /// </summary>
    private readonly TimeSpan _lockWait = TimeSpan.FromSeconds(1);

    public OpenIdConnectTokenHandler(
        IOptionsMonitor<CmsClientOptions> options,
        IHttpClientFactory httpClientFactory)
    {
        _options = options.CurrentValue;
        _httpClientFactory = httpClientFactory;

        if (_options.OpenIdConnect?.Authority is not null)
        {
            // The discovery path is resolved relative to the authority by Uri rules, so an
            // authority whose path ends in a segment without a trailing slash loses that segment.
            var uri = new Uri(_options.OpenIdConnect.Authority, ".well-known/openid-configuration");
            _configurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(uri.ToString(), new OpenIdConnectConfigurationRetriever(), new HttpDocumentRetriever(DalnonixCmsHttpClient.CreateDefaultClient(_httpClientFactory)) { RequireHttps = false });
        }
    }

    public async Task<string> GetTokenAsync(HttpRequest request)
    {
        if (_configurationManager != null &&
            _options.OpenIdConnect is not null &&
            !string.IsNullOrEmpty(_options.OpenIdConnect.ClientId) &&
            !string.IsNullOrEmpty(_options.OpenIdConnect.ClientSecret) &&
            !string.IsNullOrEmpty(_options.OpenIdConnect.Scope))
        {
            if (_cachedTokens.TryGetValue(_options.OpenIdConnect.ClientId, out var cachedToken))
            {
                if (cachedToken.Expires > DateTimeOffset.UtcNow)
                {
                    return cachedToken.AccessToken;
                }
            }

            var lockTaken = await _lock.WaitAsync(_lockWait, request.CancellationToken);
            try
            {
                try
                {
                    // check once more in case the token was fetched by a different thread while waiting for the lock
                    if (_cachedTokens.TryGetValue(_options.OpenIdConnect.ClientId, out cachedToken))
                    {
                        if (cachedToken.Expires > DateTimeOffset.UtcNow)
                        {
                            return cachedToken.AccessToken;
                        }
                    }

                    OpenIdConnectConfiguration config;
                    try
                    {
                        config = await _configurationManager.GetConfigurationAsync(request.CancellationToken);
                    }
                    catch (Exception ex)
                    {
                        // This ArgumentException is caught by the outer handler below and reaches
                        // callers wrapped in a CmsException.
                        throw new ArgumentException($"Unable to obtain the OpenID Connect configuration from '{_options.OpenIdConnect.Authority}'. ContentClientOptions.OpenIdConnect.Authority must be a valid Identity Provider.", ex);
                    }

                    FormUrlEncodedContent content = new(
                        new Dictionary<string, string>
                        {
                            { "client_id", _options.OpenIdConnect.ClientId },
                            { "client_secret", _options.OpenIdConnect.ClientSecret },
                            { "grant_type", "client_credentials" },
                            { "scope", _options.OpenIdConnect.Scope }
                        });

                    var httpClient = DalnonixCmsHttpClient.CreateDefaultClient(_httpClientFactory);
                    using var responseMsg = await httpClient.PostAsync(
                        config.TokenEndpoint,
                        content,
                        request.CancellationToken);

                    responseMsg.EnsureSuccessStatusCode();

                    var expiring = await responseMsg.Content.ReadFromJsonAsync<Token>(cancellationToken: request.CancellationToken);

                    // The relative expires_in becomes an absolute time: expires_in 3600 received
                    // now caches the token until one hour from now, while an expires_in of 0 makes
                    // the entry stale at once, so every call fetches again.
                    _cachedTokens[_options.OpenIdConnect.ClientId] = expiring with { Expires = DateTimeOffset.UtcNow.AddSeconds(expiring.ExpiresIn) };
                    return expiring.AccessToken;
                }
                catch (Exception ex)
                {
                    throw new CmsException($"Unable to obtain an access token. {ex.Message}", ex);
                }
            }
            finally
            {
                // The finally also runs for the early cache return and releases only a semaphore
                // that was actually acquired.
                if (lockTaken)
                {
                    _lock.Release();
                }
            }
        }

        return string.Empty;
    }

    public void Dispose()
    {
        _lock.Dispose();
    }
}
