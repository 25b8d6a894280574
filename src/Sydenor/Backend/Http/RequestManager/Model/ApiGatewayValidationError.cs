/*
 * Deserialization target for the gateway's field-by-field error body, with a one-line text form.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Sydenor.Backend.Http.RequestManager.Model
{
    /// <summary>
    /// A request the API gateway rejected field by field:
    /// <c>{"code": "...", "message": "...", "errors": {"field": ["reason", ...]}}</c>.
    /// </summary>
    public class ApiGatewayValidationError
    {
        [JsonPropertyName("code")]
        public string Code { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }

        [JsonPropertyName("errors")]
        public Dictionary<string, string[]> Errors { get; set; }

        public override string ToString()
        {
            // Example: Errors of {"email": ["required", "invalid"], "name": null} gives errors:
            // [email: required, invalid; name: ]. A null Errors gives errors: [], and a field
            // whose reasons are null gets an empty list.
            string fields = Errors == null
                ? string.Empty
                : string.Join("; ", Errors.Select(e => e.Key + ": " + string.Join(", ", e.Value ?? new string[0])));
            return $"code: {Code}, message: {Message}, errors: [{fields}]";
        }
    }
}
