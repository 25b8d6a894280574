/*
 * Checks the status of one response and, when it is not 2xx, reads the body once and tries the
 * known error shapes in a fixed order, throwing the exception of the first shape that matches.
 * When auth validators are on, the OAuth2 shapes are tried before the gateway and API shapes.
 * TryParse swallows parse failures, so a malformed body falls through to the next shape and in the
 * end to ApiWrongResponseException. For a non-2xx status the method therefore never returns
 * normally.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Sydenor.Backend.Api;
using Sydenor.Backend.Auth.OAuth2;
using Sydenor.Backend.Http.RequestManager.Model;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;

namespace Sydenor.Backend.Http.RequestManager.ValidationHandler
{
    /// <summary>
    /// Turns an unsuccessful response into the exception the operations expect, from its JSON body:
    /// OAuth2 <c>{"error", "error_description"}</c> (auth validators only) → <see cref="OAuth2InvalidClientException"/> /
    /// <see cref="OAuth2InvalidGrantException"/>; <c>{"errors": {...}}</c> → <see cref="ApiGatewayValidationException"/>;
    /// <c>{"code", "message"}</c> → <see cref="ApiErrorException"/>; anything else → <see cref="ApiWrongResponseException"/>.
    /// </summary>
    public class HttpOperationValidationHandler
    {
        private static readonly System.Text.Json.JsonSerializerOptions CaseInsensitive =
            JsonUtils.MakeCopy(o => o.PropertyNameCaseInsensitive = true);

        private readonly HttpStatusCode statusCode;
        private readonly bool authValidators;

        public HttpOperationValidationHandler(HttpStatusCode statusCode, bool authValidators)
        {
            this.statusCode = statusCode;
            this.authValidators = authValidators;
        }

        public async Task ValidateResponseAsync(HttpResponseMessage response, CancellationToken ct)
        {
            // Uses the status given at construction, not response.StatusCode.
            int code = (int)statusCode;
            if (code >= 200 && code < 300)
            {
                return;
            }

            // A response without content gives a null body, which every TryParse then treats as no
            // match.
            string body = response.Content == null ? null : await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            string reason = $"Response status {code} {response.ReasonPhrase}";

            if (authValidators)
            {
                ValidateOAuth(body);
            }

            var validationError = TryParse<ApiGatewayValidationError>(body, null);
            // An empty errors object does not count, so {"errors": {}} goes on to the ApiError
            // check.
            if (validationError?.Errors != null && validationError.Errors.Count > 0)
            {
                // The gateway's message comes first; when there is none, the status line is used,
                // for example "Response status 422 Unprocessable Entity".
                throw new ApiGatewayValidationException(statusCode, validationError, validationError.Message ?? reason, body);
            }

            // Property names are matched without regard to case here, unlike the other two parses.
            var apiError = TryParse<ApiError>(body, CaseInsensitive);
            // A body that parses but has neither a code nor a message, such as {}, is not an API
            // error and falls through.
            if (apiError != null && (apiError.Code != null || apiError.Message != null))
            {
                throw new ApiErrorException(apiError, code);
            }

            throw new ApiWrongResponseException(reason, statusCode, body);
        }

        private void ValidateOAuth(string body)
        {
            var error = TryParse<OAuthErrorResponse>(body, null);
            // A null result (no body, bad JSON, or no error field) matches no case and goes on to
            // the 401 check.
            switch (error?.Error)
            {
                case "invalid_client":
                    throw new OAuth2InvalidClientException(error.Error, error.Description);
                case "invalid_grant":
                case "invalid_token":
                    throw new OAuth2InvalidGrantException(error.Error, error.Description);
            }

            // Only a 401 is turned into an invalid grant at this point; other statuses with an
            // unknown OAuth2 error go on to the general checks.
            if (statusCode == HttpStatusCode.Unauthorized)
            {
                // Example: a 401 whose body is not OAuth2 JSON throws invalid_token with the raw
                // body as its description.
                throw new OAuth2InvalidGrantException(error?.Error ?? "invalid_token", error?.Description ?? body);
            }
        }

        /// <summary>
        /// Returns null for a blank body or on any deserialization exception, so the caller tries
        /// the next shape instead of failing on unexpected JSON.
        /// </summary>
        private static T TryParse<T>(string body, System.Text.Json.JsonSerializerOptions options) where T : class
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            try
            {
                return JsonUtils.ToObject<T>(body, options);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private class OAuthErrorResponse
        {
            [JsonPropertyName("error")]
            public string Error { get; set; }

            [JsonPropertyName("error_description")]
            public string Description { get; set; }
        }
    }
}
