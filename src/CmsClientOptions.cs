/*
 * Holds the settings the client needs: the service address and either OAuth client credentials,
 * with an optional identity to act as, or OpenID Connect settings. They are filled from the
 * configuration section during registration or from a connection string, which is turned into an
 * in-memory configuration and bound onto the same properties.
 */
using System;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Dalnonix.Cms.Preview1.Configuration;

namespace Dalnonix.Cms.Preview1
{
    public class CmsClientOptions
    {
        private static readonly Version AssemblyVersion = typeof(CmsClientOptions).Assembly.GetName().Version!;

        /// <summary>
        /// The minimum supported contract version.
        /// </summary>
        internal static readonly Version Version = new Version(AssemblyVersion.Major, AssemblyVersion.Minor, AssemblyVersion.Build);

        public Uri? ServiceAddress { get; set; }

        public OauthOptions? Oauth { get; set; }

        public OpenIdConnectOptions? OpenIdConnect { get; set; }

        public void BindConnectionString(string connectionString)
        {
            ArgumentNullException.ThrowIfNull(connectionString);
            // Binding writes only keys present in the connection string, so properties already set
            // and not named there keep their values.
            new ConfigurationBuilder()
                .AddConnectionStringConfiguration(connectionString)
                .Build().Bind(this);
        }

        internal static CmsClientOptions ParseConnectionString(string connectionString)
        {
            ArgumentNullException.ThrowIfNull(connectionString);
            var options = new CmsClientOptions();
            options.BindConnectionString(connectionString);
            return options;
        }
    }

    public class OauthOptions
    {
        public string? ClientId { get; set; }

        public string? ClientSecret { get; set; }

        public string? ActAs { get; set; }
    }

    public class OpenIdConnectOptions
    {
        public Uri? Authority { get; set; }

        public string? ClientId { get; set; }

        public string? ClientSecret { get; set; }

        public string? Scope { get; set; }
    }
}
