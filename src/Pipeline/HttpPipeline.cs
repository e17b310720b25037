/*
 * Builds standalone pipelines that run without dependency injection. It wraps a single HttpClient
 * in an IHttpClientFactory and fixed options in an IOptionsMonitor. It then creates the
 * authentication, version validation and problem details middleware by hand and returns a
 * DefaultHttpPipeline. The overload taking only options creates its own HttpClient and returns a
 * pipeline that disposes that client when disposed.
 */
using Microsoft.Extensions.Options;
using Dalnonix.Cms.Preview1.Problems;
using Dalnonix.Cms.Preview1.Security;

namespace Dalnonix.Cms.Preview1.Pipeline;

internal static class HttpPipeline
{
    public static IHttpPipeline Create(CmsClientOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // This client is owned by the returned pipeline; the other overload leaves disposal of a
        // passed-in client to its caller.
        var httpClient = new HttpClient();
        try
        {
            return new DisposablePipeline(
                Create(httpClient, options),
                httpClient);
        }
        catch
        {
            httpClient.Dispose();
            throw;
        }
    }

    public static IHttpPipeline Create(HttpClient client, CmsClientOptions options)
    {
        ArgumentNullException.ThrowIfNull(client);

        // One of the two addresses is required so that relative request URIs can be resolved.
        if (options.ServiceAddress is null && client.BaseAddress is null)
        {
            throw new ArgumentException("A service address must be provided either through options or by passing in a HttpClient with BaseAddress set.");
        }

        var httpClientFactory = new StaticHttpClientFactory(client);
        var optionsMonitor = new StaticOptionsMonitor<CmsClientOptions>(options);

        var authenticationHandler = new OauthTokenHandler(httpClientFactory, new NoOpImpersonationScopeFactory());
        var openIdAuthenticationHandler = new OpenIdConnectTokenHandler(optionsMonitor, httpClientFactory);
        var authenticationMiddleware = new AuthenticationClientMiddleware(authenticationHandler, openIdAuthenticationHandler);
        var problemDetailsMiddleware = new ClientProblemDetailsMiddleware();
        var versionValidationMiddleware = new ServiceVersionValidationClientMiddleware(httpClientFactory);
        // List order is chain order: authentication runs outermost, then version validation, with
        // problem details innermost and nearest the send, so it sees the raw response first.
        var middleware = new List<HttpPipelineMiddleware>
        {
            authenticationMiddleware, versionValidationMiddleware, problemDetailsMiddleware
        };
        return new DefaultHttpPipeline(httpClientFactory, optionsMonitor, middleware);
    }

    private class StaticHttpClientFactory : IHttpClientFactory
    {
        private readonly HttpClient _client;

        public StaticHttpClientFactory(HttpClient client)
        {
            _client = client;
        }

        public HttpClient CreateClient(string name)
        {
            // Every name yields the same client, so all sends and token requests share it.
            return _client;
        }
    }

    private class StaticOptionsMonitor<T> : IOptionsMonitor<T>
        where T : class
    {
        public StaticOptionsMonitor(T options)
        {
            CurrentValue = options;
        }

        public T CurrentValue { get; }

        public T Get(string name)
        {
            // The name is ignored and OnChange never fires, so every named client gets these
            // options unchanged.
            return CurrentValue;
        }

        public IDisposable OnChange(Action<T, string> listener)
        {
            return Disposable.Empty;
        }
    }

    private class NoOpImpersonationScopeFactory : IImpersonationScopeFactory
    {
        ImpersonationScope IImpersonationScopeFactory.CreateScope(string actAs)
        {
            // Impersonation scopes cannot be created in a standalone pipeline.
            throw new InvalidOperationException("This factory does not support multiple scopes.");
        }

        public ImpersonationScope CurrentScope { get; } = default;
    }

    private class Disposable : IDisposable
    {
        /// <summary>
        /// Shared do-nothing handle returned from OnChange.
        /// </summary>
        public static readonly IDisposable Empty = new Disposable();

        private Disposable()
        {
        }

        void IDisposable.Dispose()
        {
        }
    }

    private sealed class DisposablePipeline : IHttpPipeline, IDisposable
    {
        private readonly IHttpPipeline _httpPipeline;
        private readonly IDisposable[] _disposables;

        public DisposablePipeline(IHttpPipeline httpPipeline, params IDisposable[] disposables)
        {
            _httpPipeline = httpPipeline;
            _disposables = disposables;
        }

        private bool _disposed;

        public Task<HttpResponse> ProcessAsync(HttpRequest request, CancellationToken cancellationToken = default)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(IHttpPipeline), "The has already been disposed.");
            }

            return _httpPipeline.ProcessAsync(request, cancellationToken);
        }

        /// <summary>
        /// Disposes the owned objects once; later calls do nothing, and ProcessAsync then throws
        /// ObjectDisposedException.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    foreach (var disposable in _disposables)
                    {
                        disposable.Dispose();
                    }
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
