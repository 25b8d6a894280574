/*
 * Outcome of one check attempt. Unknown, Success and Timeout are 0 to 2, while Fail is set apart
 * at 99.
 */
namespace Sydenor.Backend.NetworkChecking.Model
{
    public enum CheckAttemptResultType
    {
        Unknown, 
        Success, 
        Timeout, 
        Fail = 99
    }
}
