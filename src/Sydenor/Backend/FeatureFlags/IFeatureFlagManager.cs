/*
 * Typed reads of feature flag values, each taking a default value. InitAsync loads the flags of a
 * signed-in user's profile, and OnUserLogout is the call for when that user signs out.
 */
using System.Threading;
using System.Threading.Tasks;
using Sydenor.Backend.User.Model;

namespace Sydenor.Backend.FeatureFlags
{
    public interface IFeatureFlagManager
    {
        bool GetBool(FeatureFlag flag, bool defaultValue = false);

        int GetInt(FeatureFlag flag, int defaultValue = 0);

        float GetFloat(FeatureFlag flag, float defaultValue = 0);

        string GetString(FeatureFlag flag, string defaultValue = null);

        T GetJson<T>(FeatureFlag flag, T defaultValue = default);

        /// <summary>Loads the flags of the signed-in user.</summary>
        Task InitAsync(IUserProfile userProfile, CancellationToken ct = default);

        void OnUserLogout();
    }
}
