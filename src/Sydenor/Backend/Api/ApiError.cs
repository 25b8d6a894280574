/*
 * Error code and message pair; ToString renders them as "code: X, message: Y".
 */
namespace Sydenor.Backend.Api
{
    public class ApiError
    {
        public string Code;
        public string Message;

        public override string ToString()
        {
            return $"code: {Code}, message: {Message}";
        }
    }
}
