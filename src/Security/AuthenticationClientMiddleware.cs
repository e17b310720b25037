/*
 * Adds a bearer token to each outgoing request before passing it on. OAuth settings take
 * precedence: when both OAuth and OpenID Connect options are set, only the OAuth handler is asked.
 */
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Dalnonix.Cms.Preview1.Pipeline;

namespace Dalnonix.Cms.Preview1.Security
{
    internal sealed class AuthenticationClientMiddleware : HttpPipelineMiddleware
    {
        private readonly OauthTokenHandler _oauthHandler;

        private readonly OpenIdConnectTokenHandler _oidcHandler;

        public AuthenticationClientMiddleware(OauthTokenHandler oauthHandler, OpenIdConnectTokenHandler oidcHandler)
        {
            _oauthHandler = oauthHandler;
            _oidcHandler = oidcHandler;
        }

        public override async Task<HttpResponse> ProcessAsync(HttpRequest request, HttpPipelineDelegate next)
        {
            string? token = null;
            if (request.Options.Oauth is not null)
            {
                token = await _oauthHandler.GetTokenAsync(request);
            }
            else if (request.Options.OpenIdConnect is not null)
            {
                token = await _oidcHandler.GetTokenAsync(request);
            }

            // An empty token, which the OAuth handler returns when the client id or secret is
            // missing, leaves the request without an Authorization header instead of failing.
            if (!string.IsNullOrEmpty(token))
            {
                request.Message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            return await next.Invoke(request);
        }
    }
}
