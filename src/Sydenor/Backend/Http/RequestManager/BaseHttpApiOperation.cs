/*
 * Builds, sends, validates and parses one HTTP API call whose JSON response body is deserialized
 * into T. Callers configure query parameters, a body, the timeout, a JWT and headers, then call
 * SendAsync either through the HttpRequestManager queue or directly on an HttpClient. Both paths
 * meet in the protected SendAsync. It runs SendInternalAsync to get and validate the response,
 * then ParseResponseAsync to read the body and fill ResponseMetadata, and finally disposes the
 * response. CreateOperation builds a fresh HttpRequestMessage from the current settings on each
 * call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Sydenor.Backend.Api;
using Sydenor.Backend.Auth.OAuth2;
using Sydenor.Backend.Http.RequestManager.ContentSetup;
using Sydenor.Backend.Http.RequestManager.ValidationHandler;
using Sydenor.Backend.Settings;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;
using SydenorLib.Logging;
using SydenorLib.Utils;

namespace Sydenor.Backend.Http.RequestManager
{
    public abstract class BaseHttpApiOperation<T> : IHttpApiOperation
    {
        protected static readonly ILogger Log = SydenorLogger.GetLogger();
        /// <summary>
        /// Header setters queued by subclasses. They reach a request only when a subclass calls
        /// AddAllHeaders.
        /// </summary>
        protected readonly ISet<Func<HttpRequestHeaders, bool>> headersAddActions;

        private const string QueryTemplate = "{0}={1}";

        private readonly HttpCompletionOption completionOption;
        private readonly HttpMethod method;
        private readonly Uri uri;
        private IApiGatewayOperationContentSetup contentSetup;
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Can be set once after construction: SetCancellationToken replaces it only while it is
        /// still CancellationToken.None.
        /// </summary>
        protected CancellationToken CancellationToken;

        /// <summary>
        /// Debug logging of request start and end needs both the NLog debug level and the app
        /// setting. Warnings are logged regardless.
        /// </summary>
        private static bool Debug => Log.IsDebugEnabled && AppConfig.DebugApiOperation;

        /// <summary>
        /// Passes a typed null retry policy so the call binds to the policy-taking overload, which
        /// then applies the default policy.
        /// </summary>
        protected BaseHttpApiOperation(HttpMethod method,
            Uri endpointHost,
            string endpointPath,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead,
            CancellationToken cancellationToken = default)
            : this(method, endpointHost, endpointPath, completionOption,
                (IRetryHttpRequestAsyncPolicy)null, cancellationToken)
        {
        }

        protected BaseHttpApiOperation(HttpMethod method,
            Uri endpointHost,
            string endpointPath,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead,
            IRetryHttpRequestAsyncPolicy retryPolicy = null,
            CancellationToken cancellationToken = default)
            : this(method, HttpUtils.CreateEndpointUri(endpointHost, endpointPath), completionOption, retryPolicy, cancellationToken)
        {
        }

        protected BaseHttpApiOperation(HttpMethod method,
            Uri uri,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead,
            IRetryHttpRequestAsyncPolicy retryPolicy = null,
            CancellationToken cancellationToken = default)
        {
            this.method = method;
            this.uri = uri;
            this.completionOption = completionOption;
            // With no policy given, a default built by RetryHttpRequestAsyncPolicy.Builder is
            // used, so RetryPolicy is never null.
            RetryPolicy = retryPolicy ?? new RetryHttpRequestAsyncPolicy.Builder().WithConstDelay(1, 0).Build();
            CancellationToken = cancellationToken;
            

            QueryParams = new List<KeyValuePair<string, string>>();
            AcceptJsonAsResponse = true;
            headersAddActions = new HashSet<Func<HttpRequestHeaders, bool>>();
            ValidationHandlerBuilder = new HttpOperationValidationHandlerBuilder();
        }

        protected UriBuilder GetUriBuilder()
        {
            return new UriBuilder(uri);
        }

        public TimeSpan? Timeout { get; set; }

        public string JwtToken { get; set; }

        public bool AcceptJsonAsResponse { get; set; }

        public ApiOperationResponseMetadata ResponseMetadata { get; protected set; }

        public List<KeyValuePair<string, string>> QueryParams { get; }

        protected HttpOperationValidationHandlerBuilder ValidationHandlerBuilder { get; }


        /// <summary>
        /// An empty or null name throws, while a null value is kept and passed to
        /// HttpUtils.UrlEncode when the query is built. The same name may be added several times as
        /// separate pairs.
        /// </summary>
        public void AppendQueryParam(string paramName, string paramValue)
        {
            if (string.IsNullOrEmpty(paramName))
            {
                throw new ArgumentNullException(nameof(paramName));
            }

            QueryParams.Add(new KeyValuePair<string, string>(paramName, paramValue));
        }

        public void AppendQueryParam(string paramName, DateTime? paramValue)
        {
            // Dates use the round-trip "o" format with invariant culture, so the text does not
            // depend on the device locale. A null date adds the name with a null value.
            AppendQueryParam(paramName, paramValue?.ToString("o", CultureInfo.InvariantCulture));
        }

        public void AppendQueryParam(string paramName, int? paramValue)
        {
            AppendQueryParam(paramName, paramValue?.ToString(CultureInfo.InvariantCulture));
        }

        public void AppendQueryParam(string paramName, long? paramValue)
        {
            AppendQueryParam(paramName, paramValue?.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Serializes body with JsonUtils, using customParams only when given, and stores the
        /// result as a UTF-8 application/json string body.
        /// </summary>
        public void SetJsonBody(object body, JsonSerializerOptions customParams = null)
        {
            var json = customParams == null ? JsonUtils.ToJSON(body) : JsonUtils.ToJSON(body, customParams);
            SetJsonBody(json);
        }

        public void SetJsonPayloadBody(string payload)
        {
            // Builds {"payload": "<payload>"} by string interpolation, so payload is placed
            // between the quotes exactly as given.
            SetJsonBody($"{{\"payload\": \"{payload}\"}}");
        }

        public void SetJsonBody(string jsonString)
        {
            SetStringBody(jsonString, "application/json");
        }

        /// <summary>
        /// Every body setter replaces contentSetup, so only the last one called takes effect.
        /// </summary>
        public void SetMultipartFormDataBody(IApiGatewayOperationContentSetup newContentSetup)
        {
            contentSetup = newContentSetup ?? throw new ArgumentNullException(nameof(newContentSetup));
        }

        public void SetByteArrayBody(OperationByteArrayContentSetup newContentSetup)
        {
            contentSetup = newContentSetup ?? throw new ArgumentNullException(nameof(newContentSetup));
        }

        public void SetStringBody(string stringValue, string mediaType)
        {
            contentSetup = new ApiGatewayOperationStringContentSetup(stringValue, Encoding.UTF8, mediaType);
        }

        /// <summary>
        /// Encodes the pairs with ConvertToQueryString, e.g. [(a,1),(b,2)] becomes a=1&amp;b=2, and
        /// sends them as a form-urlencoded body.
        /// </summary>
        public void SetUrlFormBody(List<KeyValuePair<string, string>> qParams)
        {
            SetStringBody(ConvertToQueryString(qParams), "application/x-www-form-urlencoded");
        }

        private async Task ValidateResponse(HttpResponseMessage response)
        {
            // A missing response is reported as a wrong-response failure with status NotFound, so
            // callers see the same exception type as for a rejected status.
            if (response == null)
            {
                throw new ApiWrongResponseException("Request return empty response", HttpStatusCode.NotFound);
            }

            // The handler is built for this response's status code from the validators registered
            // on ValidationHandlerBuilder. Anything it throws goes to the catch blocks of
            // SendInternalAsync.
            await ValidationHandlerBuilder.Build(response.StatusCode).ValidateResponseAsync(response, CancellationToken);
        }

        /// <summary>
        /// Runs the send function, validates the response and logs the outcome. Known exceptions
        /// are rethrown as they are, and unknown ones are wrapped in ApiException.
        /// </summary>
        private async Task<HttpResponseMessage> SendInternalAsync(Func<Task<HttpResponseMessage>> sendTaskCreateFnc)
        {
            HttpResponseMessage response = null;
            try
            {
                if (Debug)
                {
                    Log.Debug("Requesting API: {RequestId}", GetRequestId());
                }

                response = await sendTaskCreateFnc();
                await ValidateResponse(response);

                if (Debug)
                {
                    Log.Debug("API: {RequestId} response: [{StatusCode}]", GetRequestId(), response.StatusCode);
                }

                return response;
            }
            catch (HttpRequestException e)
            {
                // Network errors are logged only in debug mode and rethrown unchanged. This branch
                // and the next two leave response undisposed.
                if (Debug)
                {
                    Log.Debug(e, "API: {RequestId} network disconnected error: {Message}", GetRequestId(), e.Message);
                }

                throw;
            }
            catch (OperationCanceledException e)
            {
                if (Debug)
                {
                    Log.Debug(e, "API: {RequestId} operation cancelled", GetRequestId());
                }

                throw;
            }
            catch (TimeoutException e)
            {
                Log.Warn(e, "API: {RequestId} operation timeout", GetRequestId());
                throw;
            }
            catch (ApiWrongResponseException e)
            {
                Log.Warn(e, "API: {RequestId} response validation error: {Message} - [Code: {StatusCode}, Detail: {Detail}]", GetRequestId(),
                    e.Message, (int)e.HttpStatusCode, e.RawResponseContent);
                // After a validation failure the response has already been received, so it is
                // disposed here before rethrowing and the caller never gets it.
                response?.Dispose();
                throw;
            }
            catch (ApiGatewayValidationException e)
            {
                Log.Warn(e, "API: {RequestId} response with validation error: {Error} and message: {Message}",
                    GetRequestId(), e.Error, e.Message);
                response?.Dispose();
                throw;
            }
            catch (ApiErrorException e)
            {
                Log.Warn(e, "API: {RequestId} response with error: {Error} and message: {Message}", GetRequestId(),
                    e.Error, e.Message);
                response?.Dispose();
                throw;
            }
            catch (OAuth2InvalidClientException e)
            {
                Log.Warn(e, "API: {RequestId} invalid client: {Message}", GetRequestId(), e.Message);
                response?.Dispose();
                throw;
            }
            catch (OAuth2InvalidGrantException e)
            {
                Log.Warn(e, "API: {RequestId} invalid grant: {Message}", GetRequestId(), e.Message);
                response?.Dispose();
                throw;
            }
            catch (Exception e)
            {
                // Any other exception, including one thrown by the send function itself, is
                // wrapped in ApiException with the original as the inner exception.
                Log.Warn(e, "API: {RequestId} unknown error: {Message}", GetRequestId(), e.Message);
                response?.Dispose();
                throw new ApiException("Unknown network error.", e);
            }
        }

        /// <summary>
        /// Joins key=value pairs with &amp; and URL-encodes keys and values. For example,
        /// [(page,2),(size,10)] gives page=2&amp;size=10, and an empty list gives an empty string.
        /// </summary>
        protected string ConvertToQueryString(IList<KeyValuePair<string, string>> queryParams)
        {
            var convertedParms = queryParams.Select(q =>
                string.Format(QueryTemplate, HttpUtils.UrlEncode(q.Key), HttpUtils.UrlEncode(q.Value))).ToArray();
            return string.Join("&", convertedParms);
        }

        private Uri GetFullUri()
        {
            // With at least one parameter, the stored URI's whole query is replaced by the encoded
            // parameters. With none, the URI is returned as built.
            if (QueryParams is { Count: > 0 })
            {
                var builder = GetUriBuilder();
                builder.Query = "?" + string.Join("&", new[] { ConvertToQueryString(QueryParams) });
                return builder.Uri;
            }

            return uri;

        }

        /// <summary>
        /// Builds a new request message on each call, so one operation can produce several
        /// independent requests, one per attempt.
        /// </summary>
        protected HttpRequestMessage CreateRequest()
        {
            var request = new HttpRequestMessage(method, GetFullUri());

            if (AcceptJsonAsResponse)
            {
                HttpUtils.AddRequestMessageHeaderAcceptJson(request);
            }

            request.SetTimeout(Timeout ?? DefaultTimeout);

            if (contentSetup != null)
            {
                // HttpContent is obtained from the setup on each call rather than cached on the
                // operation.
                request.Content = contentSetup.CreateHttpContent();
            }

            if (JwtToken != null)
            {
                request.SetJwtToken(JwtToken);
            }

            return request;
        }

        public IRetryHttpRequestAsyncPolicy RetryPolicy { get; }

        public void SetCancellationToken(CancellationToken ct)
        {
            // Keeps a token passed to the constructor or set earlier, so only the first non-None
            // token is used.
            if (CancellationToken == CancellationToken.None)
            {
                CancellationToken = ct;
            }
        }

        public virtual IHttpRequestOperation CreateOperation()
        {
            return new HttpRequestOperation(CreateRequest(), completionOption, CancellationToken);
        }

        protected void AddAllHeaders(IHttpRequestOperation op)
        {
            headersAddActions.ForEach(h => op.TryAddHeader(h));
        }

        /// <summary>
        /// Sends through the request manager under the given queue. The response then goes through
        /// the same validation and parsing as the direct HttpClient path.
        /// </summary>
        public virtual async Task<T> SendAsync(HttpRequestManager requestManager, QueueId queueId)
        {
            return await SendAsync(() => requestManager.AddOperation(this, queueId));
        }

        public async Task<T> SendAsync(HttpClient client)
        {
            return await SendAsync(() =>
            {
                // An HttpRequestMessage cannot be sent twice, so each retry attempt calls
                // CreateOperation inside the lambda to get a fresh request.
                if (RetryPolicy.IsNeed)
                {
                    // we need handle retries differently to have new client
                    return RetryPolicy.SendRequest(async token => await CreateOperation().SendAsync(client),
                        CancellationToken);
                }

                return CreateOperation().SendAsync(client);
            });
        }

        /// <summary>
        /// The response is disposed in finally, so ParseResponseAsync must finish reading the body
        /// first. Parse errors, including the Exception built from a JsonException, are rewrapped
        /// in ApiWrongResponseException with the response status code.
        /// </summary>
        protected async Task<T> SendAsync(Func<Task<HttpResponseMessage>> sendTaskCreateFnc)
        {
            var response = await SendInternalAsync(sendTaskCreateFnc);
            try
            {
                return await ParseResponseAsync(response);
            }
            catch (Exception e)
            {
                Log.Error(e, "Cannot be parsed response for request: {RequestId}, cause : {Message}", GetRequestId(), e.Message);
                throw new ApiWrongResponseException("Cannot be parsed response for request: " + GetRequestId() + ", cause : " + e.Message , response.StatusCode , null, e);
            }
            finally
            {
                response?.Dispose();
            }
        }

        protected virtual async Task<T> ParseResponseAsync(HttpResponseMessage response)
        {
            T result;
            // A null response, a 204 or a response without content yields default(T), e.g. null
            // for reference types, instead of an error.
            if (response != null)
            {
                // ResponseMetadata is replaced on every parse, so it reflects the last response
                // this operation handled. LastModified and ContentSize stay null when there is no
                // body.
                ResponseMetadata = new ApiOperationResponseMetadata
                {
                    ETag = response.Headers?.ETag?.Tag
                };

                if (response.Content != null && response.StatusCode != HttpStatusCode.NoContent)
                {
                    ResponseMetadata.LastModified = response.Content.Headers?.LastModified;
                    ResponseMetadata.ContentSize = response.Content.Headers?.ContentLength;

                    string jsonData = await response.Content.ReadAsStringAsync();
                    try
                    {
                        result = ParseResponseData(jsonData);
                    }
                    catch (JsonException e)
                    {
                        // The message includes the raw JSON text, and the outer SendAsync then
                        // wraps this exception again.
                        throw new Exception($"Error deserializing JSON: {e.Message} in {jsonData}");
                    }
                }
                else
                {
                    result = default;
                }
            }
            else
            {
                result = default;
            }

            return result;
        }

        protected virtual T ParseResponseData(string jsonData)
        {
            return JsonUtils.ToObject<T>(jsonData);
        }

        /// <summary>
        /// Method and base URI without query parameters, used as the request identifier in the log
        /// messages here.
        /// </summary>
        public string GetRequestId() => $"{method} {uri}";
    }
}
