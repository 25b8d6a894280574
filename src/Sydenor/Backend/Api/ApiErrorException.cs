/*
 * Exception wrapping an ApiError; with code "x", message "y" and status 400 its message is "x: y;
 * Http response code: 400".
 */
namespace Sydenor.Backend.Api
{
    public class ApiErrorException : ApiException
    {
        public ApiError Error { get; }

        public ApiErrorException(ApiError error, int statusCode) :
            base(error == null ? null : $"{error.Code}: {error.Message}; Http response code: {statusCode}")
        {
            Error = error;
        }
    }
}
