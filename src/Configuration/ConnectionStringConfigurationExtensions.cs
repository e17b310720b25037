/*
 * Turns a connection string of key=value pairs, parsed as DbConnectionStringBuilder parses it
 * (quoted values may hold ';'), into an in-memory configuration whose keys are option paths.
 */
using System.Data.Common;
using Microsoft.Extensions.Configuration;

namespace Dalnonix.Cms.Preview1.Configuration
{
    internal static class ConnectionStringConfigurationExtensions
    {
        public static IConfigurationBuilder AddConnectionStringConfiguration(this IConfigurationBuilder builder, string connectionString)
        {
            var parsed = new DbConnectionStringBuilder { ConnectionString = connectionString };
            return builder.AddInMemoryCollection(
                parsed.Keys.Cast<string>().Select(key => KeyValuePair.Create(key, (string?)parsed[key].ToString())));
        }
    }
}
