/*
 * Quickstart: does a host's part and no more. Configuration comes from environment variables, so
 * dalnonix__cms__ServiceAddress and the like reach the dalnonix:cms section; a connection string,
 * when given, is bound on top. It sends one request, inside an impersonation scope when ACT_AS is
 * set, and prints the status and body, or the typed error and exits with 1.
 * Usage: dotnet run --project examples/Quickstart -- "<connection string>" METHOD PATH [JSON-BODY]
 */
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Dalnonix.Cms.DependencyInjection;
using Dalnonix.Cms.Preview1;
using Dalnonix.Cms.Preview1.Pipeline;
using Dalnonix.Cms.Preview1.Security;

if (args.Length < 3)
{
    Console.Error.WriteLine("Usage: Quickstart \"<connection string>\" METHOD PATH [JSON-BODY]");
    return 2;
}

var services = new ServiceCollection();
services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddEnvironmentVariables().Build());
if (args[0].Length > 0)
{
    services.AddDalnonixCmsClientCorePreview1(o => o.BindConnectionString(args[0]));
}
else
{
    services.AddDalnonixCmsClientCorePreview1();
}
using var provider = services.BuildServiceProvider();
var pipeline = provider.GetRequiredService<IHttpPipeline>();

var message = new HttpRequestMessage(new HttpMethod(args[1]), new Uri(args[2], UriKind.Relative));
if (args.Length > 3)
{
    message.Content = new StringContent(args[3], Encoding.UTF8, "application/json");
}

var actAs = Environment.GetEnvironmentVariable("ACT_AS");
try
{
    using var scope = string.IsNullOrEmpty(actAs) ? null : provider.GetRequiredService<IImpersonationScopeFactory>().CreateScope(actAs);
    using var response = (await pipeline.ProcessAsync(new HttpRequest(message))).Message;
    Console.WriteLine($"{(int)response.StatusCode} {response.StatusCode}");
    Console.WriteLine(await response.Content.ReadAsStringAsync());
    return 0;
}
catch (Exception ex) when (ex is CmsException or InvalidOperationException)
{
    Console.WriteLine($"{ex.GetType().Name}: {ex.Message}");
    if (ex is InvalidModelException invalidModel)
    {
        foreach (var (field, messages) in invalidModel.Errors)
        {
            Console.WriteLine($"  {field}: {string.Join(" ", messages)}");
        }
    }
    return 1;
}
