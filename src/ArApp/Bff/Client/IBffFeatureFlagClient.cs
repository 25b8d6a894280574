using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ArApp.Bff.Model.Requests;
using ArApp.Bff.Model.Response;

namespace ArApp.Bff.Client
{
    /// <summary>
    /// Feature flags evaluated by the BFF for a set of contexts (device, environment, user).
    /// </summary>
    public interface IBffFeatureFlagClient
    {
        Task<IEnumerable<FeatureFlagDetailContractData>> GetAllDetails(List<FeatureFlagContext> contexts, List<string> flagKeys,
                                                                       CancellationToken ct = default);

        Task<T> Get<T>(FeatureFlagBff flag, List<FeatureFlagContext> contexts, T defaultValue, CancellationToken ct = default);
    }
}
