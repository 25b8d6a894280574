/*
 * Wraps Unity's asset unloading in a Task that completes with the finished AsyncOperation when its
 * completed event fires.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace Sydenor.Utils
{
    public static class ResourcesUtils
    {
        public static Task<AsyncOperation> UnloadUnusedAssetsAsync()
        {
            var tcs = new TaskCompletionSource<AsyncOperation>();
            Resources.UnloadUnusedAssets().completed += (operation) => tcs.SetResult(operation);

            return tcs.Task;
        }
    }
}
