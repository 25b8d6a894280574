using Sydenor.Backend.Cache.Model;
using System.Collections.Generic;
using System.Linq;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;
using SydenorLib.Utils.Threading;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace Sydenor.Backend.Cache.Provider
{
    /// <summary>
    /// This uses for initializing cache with items from existing list and cache metadata is stored on file.
    /// Metadata saving is implemented grouping so saving is triggered after a given time without a new 
    /// update event.
    /// It should be used for sharers with heavy update load like sharing cache settings with many caches.
    /// If necessary please add equivalents for other not allowed operations.
    /// Note: this implementaion is based on the file provider because it is mainly used for shared resource
    ///       which is persiste on file system.
    /// Note: This provider saves metadata file everytime something is changed but it doesn'r ensure it 
    //        has been don before the application ends - use WaitingForDone function in this case.
    /// </summary>
    public class SydenorCacheMetaDataHeavyLoadFileProvider : BaseSydenorCacheMetaDataFileProvider
    {
        private readonly GroupLongRunningJobPipeline<List<ISydenorCacheItem>> savingPipeline;

        public SydenorCacheMetaDataHeavyLoadFileProvider () : this (string.Empty, new List<ISydenorCacheItem> ())
        {
        }

        public SydenorCacheMetaDataHeavyLoadFileProvider (string source, List<ISydenorCacheItem> initItems) : base(source, initItems)
        {
            // Writes are grouped. The one-second span is the quiet time the summary describes,
            // after which the latest snapshot is written.
            savingPipeline = new GroupLongRunningJobPipeline<List<ISydenorCacheItem>>(data =>
            {
                SaveOrUpdateFileInternal(data);
                // The write itself is synchronous. The completed task only fits the pipeline's
                // delegate.
                return Task.CompletedTask;
            }, TimeSpan.FromSeconds(1), 3, default(CancellationToken));
        }

        protected override void SaveOrUpdateFile()
        {
            // Takes a copy because Items keeps changing while an earlier snapshot waits in the
            // pipeline.
            var data = Items.ToList();
            savingPipeline.Add(data);
        }

        /// <summary>
        /// Await this before the application ends, or a grouped write still waiting is lost.
        /// </summary>
        public override async Task WaitingForDone()
        {
            await savingPipeline.WaitForDone().ConfigureAwait(false);
        }
    }
}
