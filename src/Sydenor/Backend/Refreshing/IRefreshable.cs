/*
 * Contract for types that expose an asynchronous RefreshAsync operation.
 */
using System.Threading.Tasks;

namespace Sydenor.Backend.Refreshing
{
    public interface IRefreshable
    {
        Task RefreshAsync();
    }
}
