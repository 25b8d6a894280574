/*
 * Async, cancellable loading of mandatory user data, plus a readiness flag.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Sydenor.Backend
{
    public interface IUserMandatoryDataLoader
    {
        Task<bool> MandatoryDataInit(CancellationToken ct);
        bool MandatoryDataReady { get; }
    }
}
