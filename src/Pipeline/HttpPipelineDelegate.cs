/*
 * The rest of the pipeline as seen by a middleware: sends the request on and returns the response.
 */
namespace Dalnonix.Cms.Preview1.Pipeline;

internal delegate Task<HttpResponse> HttpPipelineDelegate(HttpRequest request);
