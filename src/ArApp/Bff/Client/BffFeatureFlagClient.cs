/*
 * Fetches feature flag evaluations from the BFF. GetAllDetails posts the contexts and flag keys as
 * JSON and reads back a list of flag details. Get asks for one flag and converts its JSON value to
 * the caller's type. A non-success status is logged with its body and thrown as a BffApiException,
 * or as a BffApiErrorException when the body holds an error code or message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ArApp.Bff.Client.Model.Exceptions;
using ArApp.Bff.Model.Requests;
using ArApp.Bff.Model.Response;
using Sydenor.Backend.Settings;

namespace ArApp.Bff.Client
{
    /// <summary>
    /// BFF feature flag client: <c>POST {BffApiUrl}/feature-flags/details</c> with the contexts and flag keys,
    /// answered by the evaluated flags.
    /// </summary>
    public class BffFeatureFlagClient : IBffFeatureFlagClient
    {
        public const string DetailsPath = "feature-flags/details";

        /// <summary>
        /// Web defaults (camelCase names, case-insensitive reads) are used alike for the request,
        /// the response and each flag value.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        /// <summary>
        /// Shared by every instance, so connections are reused; each request is cut off after 30
        /// seconds.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private readonly IBffClientLogger logger;

        public BffFeatureFlagClient(IBffClientLogger logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<IEnumerable<FeatureFlagDetailContractData>> GetAllDetails(List<FeatureFlagContext> contexts,
                                                                                    List<string> flagKeys,
                                                                                    CancellationToken ct = default)
        {
            // Trims any trailing slash of the base so that the join has exactly one slash.
            var uri = new Uri(AppConfig.BffApiUrl.AbsoluteUri.TrimEnd('/') + "/" + DetailsPath);
            var body = JsonSerializer.Serialize(new { contexts, flagKeys }, JsonOptions);
            logger.LogDebug("BFF: POST {Uri} [Flags: {Flags}]", uri, string.Join(",", flagKeys));

            using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
            using (var response = await HttpClient.PostAsync(uri, content, ct).ConfigureAwait(false))
            {
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    logger.LogWarning("BFF: {Uri} failed [{StatusCode}]: {Body}", uri, (int)response.StatusCode, responseBody);
                    throw CreateException((int)response.StatusCode, responseBody);
                }

                // A body of JSON null deserializes to null, which becomes an empty list.
                return JsonSerializer.Deserialize<List<FeatureFlagDetailContractData>>(responseBody, JsonOptions)
                       ?? new List<FeatureFlagDetailContractData>();
            }
        }

        public async Task<T> Get<T>(FeatureFlagBff flag, List<FeatureFlagContext> contexts, T defaultValue,
                                    CancellationToken ct = default)
        {
            var details = await GetAllDetails(contexts, new List<string> { flag.Flag }, ct).ConfigureAwait(false);
            var detail = details.FirstOrDefault(d => d.Flag == flag.Flag);
            // No matching detail, a value that is not a JsonElement, or a JSON null value all give
            // the default.
            if (!(detail?.Value is JsonElement element) || element.ValueKind == JsonValueKind.Null)
            {
                return defaultValue;
            }

            return element.Deserialize<T>(JsonOptions);
        }

        private static BffApiException CreateException(int statusCode, string responseBody)
        {
            try
            {
                // A body that is not JSON, or an object with neither code nor message, falls
                // through to the plain exception.
                var error = JsonSerializer.Deserialize<BffApiError>(responseBody, JsonOptions);
                if (error?.Code != null || error?.Message != null)
                {
                    return new BffApiErrorException(statusCode, error);
                }
            }
            catch (JsonException)
            {
                // not an error object
            }

            return new BffApiException(statusCode, $"BFF request failed with status {statusCode}");
        }
    }
}
