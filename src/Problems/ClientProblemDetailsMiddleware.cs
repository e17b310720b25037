/*
 * Middleware that lets the rest of the pipeline run first, then turns error responses into
 * exceptions. Responses that are not problem+json pass through unless they are a 404, treated as
 * an unknown endpoint, or a 5xx status. Problem responses are parsed and offered to the registered
 * exception factory. If no mapping applies, they are mapped by status or problem code to typed CMS
 * exceptions. HEAD requests and 404s that the request explicitly allows are returned unchanged.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dalnonix.Cms.Preview1.Pipeline;

namespace Dalnonix.Cms.Preview1.Problems;

internal sealed class ClientProblemDetailsMiddleware : HttpPipelineMiddleware
{
    public override async Task<HttpResponse> ProcessAsync(HttpRequest request, HttpPipelineDelegate next)
    {
        var response = await next(request);
        var responseMsg = response.Message;

        if (!IsProblem(responseMsg))
        {
            // If the request returned a 404 not found and the response is not a problem then it is a Routing issue
            if (responseMsg.StatusCode == HttpStatusCode.NotFound)
            {
                throw new CmsException($"'{request.Message.RequestUri?.PathAndQuery}' is not a valid endpoint.");
            }

            // For all other status codes of 500 and above we can throw an http exception
            if (responseMsg.StatusCode >= HttpStatusCode.InternalServerError)
            {
                // The raw body becomes the inner exception's message, so the server's text is kept
                // alongside the status code.
                HttpRequestException ex = new HttpRequestException(await responseMsg.Content.ReadAsStringAsync(), null, responseMsg.StatusCode);
                throw new CmsException("The service responded with an unhandled error.", ex);
            }

            // Successful responses and non-problem 4xx responses other than 404 reach the caller
            // untouched.
            return response;
        }

        // Head requests get a partial response so they have no body
        if (request.Message.Method == HttpMethod.Head)
        {
            return response;
        }

        // HTTP 404 is a valid indicator of missing content, return the response if the caller expects a 404
        if (request.AllowNotFound && responseMsg.StatusCode == HttpStatusCode.NotFound)
        {
            return response;
        }

        ClientProblemDetails? details;
        try
        {
            details = await responseMsg.Content.ReadFromJsonAsync<ClientProblemDetails>(cancellationToken: request.CancellationToken);
        }
        catch (JsonException ex)
        {
            throw new CmsException("An invalid problem details response was received from the API.", ex);
        }

        if (details is null)
        {
            throw new CmsException("An undefined problem response was received from the API.");
        }

        // A registered mapping for the problem code takes priority over every case below.
        if (ClientProblemDetailsExceptionFactory.TryGetException(details, out var mappedException))
        {
            throw mappedException;
        }

        // Cases are tried in order, so a 409 whose code is InvalidModel becomes a
        // ConflictingResourceException, while a 400 with code InvalidModel becomes an
        // InvalidModelException carrying the field errors.
        switch (details.Status)
        {
            case (int)HttpStatusCode.NotFound:
            // A problem code of NotFound maps to not found whatever the status.
            case var _ when details.Code == "NotFound":
                throw new ResourceNotFoundException(details.Message());
            case (int)HttpStatusCode.Unauthorized:
                throw new UnauthorizedException(details.Message(), CreateHttpException(details));
            case (int)HttpStatusCode.Forbidden:
                throw new AccessDeniedException(details.Message(), CreateHttpException(details));
            case (int)HttpStatusCode.Conflict:
                throw new ConflictingResourceException(details.Message());
            case var _ when details.Code == "InvalidModel":
                throw new InvalidModelException(details.Message(), CreateHttpException(details))
                {
                    Errors = new ModelErrorDictionary(details.Errors)
                };
            case (int)HttpStatusCode.InternalServerError:
                throw new CmsException($"The service endpoint encountered an internal error (500): {details.Message()}", CreateHttpException(details));
            default:
                throw new CmsException(details.Message(), CreateHttpException(details));
        }
    }

    private static HttpRequestException CreateHttpException(ClientProblemDetails problem)
    {
        // Uses the problem body's title and status, not the response's status line.
        return new HttpRequestException(problem.Title, null, (HttpStatusCode)problem.Status);
    }

    private const string ProblemDetailsMediaType = "application/problem+json";

    private static bool IsProblem(HttpResponseMessage responseMessage)
    {
        // Statuses below 400 are never problems, whatever their content type.
        if ((int)responseMessage.StatusCode < 400)
        {
            return false;
        }

        var mediaType = responseMessage.Content.Headers.ContentType?.MediaType;
        // Compares only the media type, so parameters such as charset are ignored, and case does
        // not matter.
        return StringComparer.OrdinalIgnoreCase.Equals(mediaType, ProblemDetailsMediaType);
    }
}
