/*
 * The service's response as the pipeline hands it back; whoever receives it owns the message.
 */
namespace Dalnonix.Cms.Preview1.Pipeline;

public class HttpResponse
{
    public HttpResponse(HttpResponseMessage message)
    {
        Message = message;
    }

    public HttpResponseMessage Message { get; }
}
