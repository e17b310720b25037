/*
 * Obtains OAuth access tokens with the client-credentials grant from the service's token endpoint
 * and caches them per client id and impersonated identity until they expire. A cache hit returns
 * without locking. On a miss, one caller at a time requests a token while others wait up to a
 * second and then recheck the cache. The identity comes from the current async impersonation
 * scope, falling back to the configured ActAs, and the same choice feeds both the cache key and
 * the request body.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dalnonix.Cms.Preview1.Pipeline;

namespace Dalnonix.Cms.Preview1.Security
{
    /// <summary>
    /// Manages OAuth credentials based on options provided in request.
    /// </summary>
    internal sealed class OauthTokenHandler : IDisposable
    {
        private readonly ConcurrentDictionary<string, Token> _cachedTokens = new(StringComparer.Ordinal);

        private readonly SemaphoreSlim _lock = new(1);

        private readonly TimeSpan _lockWait = TimeSpan.FromSeconds(1);

        private readonly IHttpClientFactory _httpClientFactory;

        private readonly IImpersonationScopeFactory _impersonationScopeFactory;

        public OauthTokenHandler(IHttpClientFactory httpClientFactory, IImpersonationScopeFactory impersonationScopeFactory)
        {
            _httpClientFactory = httpClientFactory;
            _impersonationScopeFactory = impersonationScopeFactory;
        }

        public async Task<string> GetTokenAsync(HttpRequest request)
        {
            // Returns an empty string when OAuth is not configured or the client id or secret is
            // empty, so the request goes out without a token.
            if (request.Options.Oauth is { } credentials &&
                !String.IsNullOrEmpty(credentials.ClientId) && !String.IsNullOrEmpty(credentials.ClientSecret))
            {
                if (request.Options.ServiceAddress is null)
                {
                    throw new InvalidOperationException("A service address must be provided in CmsClientOptions.ServiceAddress.");
                }

                var cacheKey = CacheKey(credentials);
                // Lock-free fast path; a cached token counts only while its computed Expires lies
                // in the future.
                if (_cachedTokens.TryGetValue(cacheKey, out var token) && token.Expires > DateTimeOffset.UtcNow)
                    return token.AccessToken;

                // WaitAsync returns false after one second instead of throwing, and the code then
                // carries on without the lock; the finally releases only when the lock was
                // acquired. Cancelling the request ends the wait with an exception.
                var acquired = await _lock.WaitAsync(_lockWait, request.CancellationToken);
                try
                {
                    // Rechecked because another caller may have stored a token while this one
                    // waited.
                    if (_cachedTokens.TryGetValue(cacheKey, out token) && token.Expires > DateTimeOffset.UtcNow)
                        return token.AccessToken;

                    token = await RequestTokenFromHttpApi(request.Options.ServiceAddress, credentials, request.CancellationToken);

                    // Expires uses the local clock at the time the response arrives: ExpiresIn
                    // 3600 gives now plus one hour.
                    _cachedTokens[cacheKey] = token with { Expires = DateTimeOffset.UtcNow.AddSeconds(token.ExpiresIn) };
                }
                finally
                {
                    if (acquired)
                    {
                        _lock.Release();
                    }
                }

                return token.AccessToken;
            }
            return string.Empty;
        }


        private async Task<Token> RequestTokenFromHttpApi(Uri serviceAdress, OauthOptions options, CancellationToken cancellationToken)
        {
            // A scope's ActAs overrides options.ActAs; a disposed scope has ActAs null, so the
            // option applies again.
            var impersonation = _impersonationScopeFactory.CurrentScope?.ActAs ?? options.ActAs;
            var httpClient = _httpClientFactory.CreateDefaultClient();
            HttpResponseMessage response;
            try
            {
                response = await httpClient.PostAsJsonAsync(
                    new Uri(serviceAdress, ServiceInfo.TokenPath),
                    new
                    {
                        grant_type = "client_credentials",
                        client_id = options.ClientId,
                        client_secret = options.ClientSecret,
                        act_as = impersonation
                    },
                    cancellationToken);
            }
            catch (Exception ex)
            {
                // Transport failures, including cancellation, are wrapped in CmsException with the
                // original exception as inner.
                throw new CmsException("Unable to obtain an access token: " + ex.Message, ex);
            }

            using (response)
            {
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    // Without a JSON error body the message falls back to the status name, for
                    // example "Status code BadRequest."; with one, ErrorDescription is preferred
                    // over Error.
                    var details = $"Status code {response.StatusCode}.";
                    // https://tools.ietf.org/html/rfc6749#section-5.2
                    if (StringComparer.OrdinalIgnoreCase.Equals(response.Content.Headers.ContentType?.MediaType, "application/json"))
                    {
                        var tokenError = await response.Content.ReadFromJsonAsync<TokenError>(cancellationToken: cancellationToken);
                        details = tokenError.ErrorDescription ?? tokenError.Error ?? details;
                    }
                    var message = "Unable to obtain an access token: " + details;
                    throw new CmsException(message, new HttpRequestException(message, null, response.StatusCode));
                }

                return await response.Content.ReadFromJsonAsync<Token>(cancellationToken: cancellationToken);
            }
        }

        public void Dispose()
        {
            _lock.Dispose();
        }

        /// <summary>
        /// Joins the client id and identity with a dot, using "self" when there is none: client id
        /// app with no scope or ActAs gives app.self, and a scope acting as editor gives
        /// app.editor.
        /// </summary>
        private string CacheKey(OauthOptions options) => options.ClientId + "." + (_impersonationScopeFactory.CurrentScope?.ActAs ?? options.ActAs ?? "self");
    }
}
