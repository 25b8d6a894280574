using System.Net;

namespace Sydenor.Backend.Http.RequestManager.ValidationHandler
{
    /// <summary>Collects which validators an operation wants; builds the handler for one response status.</summary>
    public class HttpOperationValidationHandlerBuilder
    {
        private bool authValidators;

        /// <summary>Adds the OAuth2 validators: error bodies become OAuth2 exceptions, 401 an invalid grant.</summary>
        public HttpOperationValidationHandlerBuilder WithAuthValidators()
        {
            authValidators = true;
            return this;
        }

        public HttpOperationValidationHandler Build(HttpStatusCode statusCode)
        {
            return new HttpOperationValidationHandler(statusCode, authValidators);
        }
    }
}
