/*
 * Wires the client into dependency injection: options binding, token handlers, the request
 * pipeline with its three middlewares, static problem-type-to-exception mappings and finally the
 * named HTTP client, whose builder is returned. Options are configured through ConfigureAll, which
 * binds the "dalnonix:cms" configuration section and then runs the caller's delegate each time
 * options are built. TryAdd registrations keep a service the host registered earlier, so the host
 * can replace any of them.
 */
using System;
using System.ComponentModel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;
using Dalnonix.Cms.Preview1;
using Dalnonix.Cms.Preview1.Pipeline;
using Dalnonix.Cms.Preview1.Problems;
using Dalnonix.Cms.Preview1.Security;

namespace Dalnonix.Cms.DependencyInjection
{
    /// <summary>
    /// Extension methods for adding the Dalnonix CMS PaaS HTTP Client to an <see cref="IServiceCollection" />.
    /// </summary>
    public static class DalnonixCmsClientServiceCollectionExtensions
    {
        const string ConfigurationSection = "dalnonix:cms";

        /// <summary>
        /// Registers dependencies in the <see cref="IServiceCollection"/>.
        /// </summary>
        /// <param name="services">The ServiceCollection.</param>
        /// <returns>The <see cref="IHttpClientBuilder"/> that can be used to further configure the http client.</returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static IHttpClientBuilder AddDalnonixCmsClientCorePreview1(this IServiceCollection services) =>

            AddDalnonixCmsClientCorePreview1(services, _ => { });

        /// <summary>
        /// Null arguments throw before anything is registered. The returned builder belongs to the
        /// named client, so further configuration through it applies to every client created under
        /// that name.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static IHttpClientBuilder AddDalnonixCmsClientCorePreview1(this IServiceCollection services, Action<CmsClientOptions> options)
        {
            ArgumentNullException.ThrowIfNull(services);
            ArgumentNullException.ThrowIfNull(options);

            services.AddCmsClientOptions(options);
            services.AddPipeline();

            // Register exceptions
            ClientProblemDetailsExceptionFactory.AddMapping("RestrictedResource", problem => new RestrictedResourceException(problem.Detail));
            // These mappings are held in a static factory, not in the service collection, so they
            // apply to every container and are added again on each call of this method.
            ClientProblemDetailsExceptionFactory.AddMapping("OutdatedResource", problem => new OutdatedResourceException(problem.Detail));
            ClientProblemDetailsExceptionFactory.AddMapping("DependencyConflict", problem => new ConflictingDependencyException(problem.Detail));
            ClientProblemDetailsExceptionFactory.AddMapping("InvalidOperation", problem => new InvalidResourceOperationException(problem.Detail));
            ClientProblemDetailsExceptionFactory.AddMapping("BreakingChanges", problem => new BreakingChangesException(problem.Detail));

            return services.AddDalnonixCmsHttpClient();
        }

        private static IServiceCollection AddCmsClientOptions(this IServiceCollection services, Action<CmsClientOptions> configureOptions)
        {
            // The caller's delegate runs after binding, so a value set in code, such as
            // ServiceAddress, wins over the same key under dalnonix:cms; a section with no keys
            // binds nothing and leaves the defaults.
            services.ConfigureAll(
                (CmsClientOptions options, IConfiguration config) =>
                {
                    var section = config.GetSection(ConfigurationSection);
                    if (section is not null)
                    {
                        section.Bind(options);
                    }
                    configureOptions(options);
                });
            return services;
        }

        private static IServiceCollection AddPipeline(this IServiceCollection services)
        {
            // Register authentication services
            services.TryAddSingleton<OauthTokenHandler>();
            services.TryAddSingleton<OpenIdConnectTokenHandler>();
            services.TryAddSingleton<IImpersonationScopeFactory, DefaultImpersonationScopeFactory>();

            // HttpPipelineMiddleware in order of priority
            services.AddPipelineMiddleware<ServiceVersionValidationClientMiddleware>();
            // Middlewares are registered in this order, version check first and authentication
            // last, and are resolved together as IEnumerable<HttpPipelineMiddleware>.
            services.AddPipelineMiddleware<ClientProblemDetailsMiddleware>();
            services.AddPipelineMiddleware<AuthenticationClientMiddleware>();

            services.TryAddSingleton<IHttpPipeline, DefaultHttpPipeline>();
            return services;
        }

        /// <summary>
        /// TryAddEnumerable ignores a service and implementation pair that is already registered,
        /// so each middleware is added once as a singleton however often AddPipeline runs.
        /// </summary>
        private static void AddPipelineMiddleware<T>(this IServiceCollection services) where T : HttpPipelineMiddleware =>
            services.TryAddEnumerable(ServiceDescriptor.Singleton<HttpPipelineMiddleware, T>());
    }

    internal static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Adds a configuration which will be applied for all names.
        /// </summary>
        public static IServiceCollection ConfigureAll<TOptions, TDep>(this IServiceCollection services, Action<TOptions, TDep> configureOptions)
            where TOptions : class
            where TDep : class
        {
            ArgumentNullException.ThrowIfNull(services);
            ArgumentNullException.ThrowIfNull(configureOptions);

            // A null name makes ConfigureNamedOptions apply to every named options instance, not
            // only the default one. TDep, here IConfiguration, is resolved each time the
            // configurer is built, and GetRequiredService throws if it is not registered.
            services.AddTransient<IConfigureOptions<TOptions>>(sp =>
                new ConfigureNamedOptions<TOptions, TDep>(null, sp.GetRequiredService<TDep>(), configureOptions));
            return services;
        }
    }
}
