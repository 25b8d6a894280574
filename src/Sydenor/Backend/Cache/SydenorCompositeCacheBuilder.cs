using System;
using System.Linq;
using Sydenor.Backend.Cache.Model;
using Sydenor.Backend.Cache.Provider;
using Sydenor.Backend.Common.Cancellation;
using Sydenor.Backend.Logging.Metrics;
using Sydenor.Backend.Utils.DateTimeHelper;
using SydenorLib.Utils.Threading;

namespace Sydenor.Backend.Cache
{
    /// <summary>
    /// SydenorCache builder:
    /// Simple cache with compose provider and builder.
    /// </summary>
    public class SydenorCompositeCacheBuilder<K, T>  where K : ISydenorCacheKey
    {
        /// <summary>
        /// Each With/Without call changes the one setup object in place. That same object is handed
        /// to the provider creator and to the built cache, so later calls also alter the setup a
        /// built cache holds.
        /// </summary>
        private Func<SydenorCacheSetup, BaseCacheItemProvider<K, T>> itemProviderCreator;
        readonly SydenorCacheSetup setup;

        private bool cleanUpOnStartUp;
        private readonly ICancellationTokenProvider cancellationTokenProvider;
        private readonly ICurrentDateTimeProvider currentDateTimeProvider;
        private readonly IMetricManager metricManager;

        public SydenorCompositeCacheBuilder(
            SydenorCacheSetup initSetup, 
            Func<SydenorCacheSetup, BaseCacheItemProvider<K, T>> itemProviderCreator,
            ICancellationTokenProvider cancellationTokenProvider,
            ICurrentDateTimeProvider currentDateTimeProvider,
            IMetricManager metricManager)
        {
            this.itemProviderCreator = itemProviderCreator;
            this.cancellationTokenProvider = cancellationTokenProvider;
            this.currentDateTimeProvider = currentDateTimeProvider;
            this.metricManager = metricManager;

            // A null initSetup is replaced with a default one, so setup is never null after
            // construction.
            setup = initSetup ?? new SydenorCacheSetup ();
        }

        /// <summary>
        /// Set item default result validity time.
        /// Example: 
        ///     itemTimeValidity == 10sec; cached item result will be valid for 10 sec; after that  there will be
        ///     checked with ItemValidation(pass time is lass than valid time -> valid)
        ///     if time is passed and item's Validation didn't pass -> the item will be removed and will try to query a source to provide
        ///     a new one.
        /// </summary>
        public SydenorCompositeCacheBuilder<K, T> WithDefaultItemTimeValidity(TimeSpan itemTimeValidity)
        {
            setup.DefaultItemValidityTime = itemTimeValidity;
            return this;
        }

        /// <summary>
        /// Set max alloc mount of memory. After oversize - old unused item will be removed from memory, 
        /// </summary>
        public SydenorCompositeCacheBuilder<K, T> WithTotalSize(long totalSize)
        {
            setup.TotalSize = totalSize;
            return this;
        }

        public SydenorCompositeCacheBuilder<K, T> WithoutSizeLimitation()
        {
            // Zero is the value that means no size limit; WithTotalSize(0) has the same effect.
            setup.TotalSize = 0;
            return this;
        }
        
        public SydenorCompositeCacheBuilder<K, T> WithFirebaseUid(string firebaseUid)
        {
            setup.FirebaseUid = firebaseUid;
            return this;
        }

        public SydenorCompositeCacheBuilder<K, T> WithoutUser()
        {
            setup.FirebaseUid = null;
            return this;
        }

        /// <summary>
        /// Set max time live, while item is held in cache.
        /// If the item is unused during defaultLifeTime time - it will be removed from cache automatically.
        /// </summary>
        public SydenorCompositeCacheBuilder<K, T> WithDefaultLifeTime(TimeSpan defaultLifeTime)
        {
            setup.DefaultItemLifeTime = defaultLifeTime;
            return this;
        }

        /// <summary>
        /// If item has not expired after ValidityTime it'll be refreshed if FirebaseUid is presence 
        /// </summary>
        public SydenorCompositeCacheBuilder<K, T> WithForceRefreshTimeLimit(TimeSpan forceRefreshTimeLimit)
        {
            setup.ForceRefreshTimeLimit = forceRefreshTimeLimit;
            return this;
        }
        
        public SydenorCompositeCacheBuilder<K, T> WithName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                // Empty names are rejected as well as null. The name tags every metric, and
                // BuildComposite checks it again.
                throw new ArgumentNullException("name");
            }

            setup.Name = name;

            return this;
        }


        public SydenorCompositeCacheBuilder<K, T> WithPersistenceParents(params string[] parents)
        {
            if (parents == null)
            {
                throw new ArgumentNullException("parents");
            }

            // Rejects any null or empty entry. The array is stored by reference, so later changes
            // to it by the caller show up in the setup.
            if (parents.Any(string.IsNullOrEmpty))
            {
                throw new ArgumentNullException("None of parents names must not be null or empty!");
            }

            setup.ParentDirs = parents;

            return this;
        }

        /// <summary>
        /// Cleanup meta and data on start up 
        /// </summary>
        public SydenorCompositeCacheBuilder<K, T> WithCleanUpOnStart()
        {
            cleanUpOnStartUp = true;
            return this;
        }

        public SydenorCompositeCacheBuilder<K, T> WithoutCleanUpOnStart()
        {
            cleanUpOnStartUp = false;
            return this;
        }

        /// <summary>
        /// Persist values into the file system
        /// </summary>
        public SydenorCompositeCacheBuilder<K, T> WithPersisting()
        {
            setup.Persist = true;
            return this;
        }

        public SydenorCompositeCacheBuilder<K, T> WithoutPersisting()
        {
            setup.Persist = false;
            return this;
        }
        
        /// <summary>
        /// If the value is installed as TRUE only meta data will be stored between session
        /// and all data will be refreshed
        /// </summary>
        public SydenorCompositeCacheBuilder<K, T> WithInvalidateDataOnStartUp()
        {
            setup.InvalidateDataOnStartUp = true;
            return this;
        }
        
        public SydenorCompositeCacheBuilder<K, T> WithoutInvalidateDataOnStartUp()
        {
            setup.InvalidateDataOnStartUp = false;
            return this;
        }
        
        public SydenorCompositeCacheBuilder<K,T> WithHeavyLoad()
        {
            setup.HasHeavyLoad = true;
            return this;
        }

        /// <summary>
        /// Throws if there is no provider creator or no name. Metadata is kept in files when
        /// Persist is set (the heavy-load file variant if HasHeavyLoad is also set), and in memory
        /// otherwise.
        /// </summary>
        public ISydenorCache<K, T> BuildComposite()
        {
            if (itemProviderCreator == null)
            {
                throw new ArgumentNullException("itemProviderCreator");
            }

            if (setup == null || string.IsNullOrEmpty(setup.Name))
            {
                throw new ArgumentNullException("Name");
            }

            //create default meta provider
            ISydenorCacheMetaDataProvider wmStateProvider;
            if (setup.Persist)
            {
                wmStateProvider = setup.HasHeavyLoad 
                    ? new SydenorCacheMetaDataHeavyLoadFileProvider() 
                    : new SydenorCacheMetaDataFileProvider();
            }
            else
            {
                wmStateProvider = new SydenorCacheMetaDataMemoryProvider();
            }

            // The creator receives the setup as configured at this point, so every With call meant
            // for the provider must come before BuildComposite.
            BaseCacheItemProvider<K, T> cacheItemProvider = itemProviderCreator(setup);

            var cache = new BasicSydenorAppCache<K, T>(setup, cacheItemProvider, wmStateProvider, cancellationTokenProvider, currentDateTimeProvider, metricManager);

            if (cleanUpOnStartUp)
            {
                // Started through AsyncCall and not awaited here. Requests to the returned cache
                // may overlap the clean-up.
                cache.CleanUpAsync().AsyncCall();
            }

            return cache;
        }
    }
}
