/*
 * Types that hold cached data and can clear it on request.
 */
namespace Sydenor.Backend.Utils
{
    public interface ICachedData
    {
        void ClearCachedData();
    }
}
