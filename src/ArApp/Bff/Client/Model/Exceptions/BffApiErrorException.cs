namespace ArApp.Bff.Client.Model.Exceptions
{
    /// <summary>
    /// The BFF answered with an error object <c>{"code": ..., "message": ...}</c>.
    /// </summary>
    public class BffApiErrorException : BffApiException
    {
        public BffApiErrorException(int statusCode, BffApiError error) : base(statusCode, error?.Message ?? error?.Code)
        {
            Error = error;
        }

        public BffApiError Error { get; }
    }

    public class BffApiError
    {
        public string Code { get; set; }

        public string Message { get; set; }
    }
}
