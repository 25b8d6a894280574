using System.Threading;

namespace Sydenor.Backend.Common.Cancellation
{
    public interface ICancellationTokenProvider
    {
        /// <summary>A token for work done for the signed-in user: cancelled when that user logs out.</summary>
        CancellationToken GetUserOperationToken();
    }
}
