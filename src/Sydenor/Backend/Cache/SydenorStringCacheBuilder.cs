/*
 * Fluent builder for caches keyed by SydenorCacheStringKey. It wraps a
 * SydenorCompositeCacheBuilder and keeps no settings of its own: each configuration method
 * forwards to the inner builder and returns this, so calls can be chained. Build turns the
 * composite result into a BasicSydenorAppStringKeyCache exposed as ISydenorCache<T>. Settings must
 * be applied before Build, because they reach the cache only through the inner builder.
 */
using System;
using Sydenor.Backend.Cache.Common;
using Sydenor.Backend.Cache.Model;
using Sydenor.Backend.Cache.Provider;
using Sydenor.Backend.Common.Cancellation;
using Sydenor.Backend.Logging.Metrics;
using Sydenor.Backend.Utils.DateTimeHelper;

namespace Sydenor.Backend.Cache
{
    public class SydenorStringCacheBuilder<T>
    {
        /// <summary>
        /// All configuration state lives in this inner builder. It is created once in the
        /// constructor and shared by every later call.
        /// </summary>
        private readonly SydenorCompositeCacheBuilder<SydenorCacheStringKey, T> builder;

        public SydenorStringCacheBuilder(
            SydenorCacheSetup initSetup,
            Func<SydenorCacheSetup, BaseCacheItemProvider<SydenorCacheStringKey, T>> itemProviderCreator,
            ICancellationTokenProvider cancellationTokenProvider,
            ICurrentDateTimeProvider currentDateTimeProvider,
            IMetricManager metricManager)
        {
            // The provider factory is not called here. It is passed on, together with the initial
            // setup and the cancellation, clock and metric services.
            builder = new SydenorCompositeCacheBuilder<SydenorCacheStringKey, T>(
                initSetup,
                itemProviderCreator,
                cancellationTokenProvider,
                currentDateTimeProvider,
                metricManager);
        }


        public SydenorStringCacheBuilder<T> WithDefaultItemTimeValidity(TimeSpan itemTimeValidity)
        {
            builder.WithDefaultItemTimeValidity(itemTimeValidity);
            return this;
        }

        public SydenorStringCacheBuilder<T> WithTotalSize(long totalSize)
        {
            builder.WithTotalSize(totalSize);
            return this;
        }

        /// <summary>
        /// Counterpart of WithTotalSize; when both are called, the inner builder decides which
        /// setting holds.
        /// </summary>
        public SydenorStringCacheBuilder<T> WithoutSizeLimitation()
        {
            builder.WithoutSizeLimitation();
            return this;
        }

        public SydenorStringCacheBuilder<T> WithFirebaseUid(string firebaseUid)
        {
            builder.WithFirebaseUid(firebaseUid);
            return this;
        }

        public SydenorStringCacheBuilder<T> WithoutUser()
        {
            builder.WithoutUser();
            return this;
        }

        public SydenorStringCacheBuilder<T> WithDefaultLifeTime(TimeSpan defaultLifeTime)
        {
            builder.WithDefaultLifeTime(defaultLifeTime);
            return this;
        }

        public SydenorStringCacheBuilder<T> WithForceRefreshTimeLimit(TimeSpan forceRefreshTimeLimit)
        {
            builder.WithForceRefreshTimeLimit(forceRefreshTimeLimit);
            return this;
        }

        public SydenorStringCacheBuilder<T> WithName(string name)
        {
            builder.WithName(name);
            return this;
        }

        /// <summary>
        /// Because the parameter is params, a call with no arguments passes an empty array on.
        /// </summary>
        public SydenorStringCacheBuilder<T> WithPersistenceParents(params string[] parents)
        {
            builder.WithPersistenceParents(parents);
            return this;
        }

        public SydenorStringCacheBuilder<T> WithCleanUpOnStart()
        {
            builder.WithCleanUpOnStart();
            return this;
        }

        /// <summary>
        /// Like every With/Without pair here, both methods forward unchanged, so the result of
        /// calling both depends on how the inner builder handles call order.
        /// </summary>
        public SydenorStringCacheBuilder<T> WithoutCleanUpOnStart()
        {
            builder.WithoutCleanUpOnStart();
            return this;
        }

        public SydenorStringCacheBuilder<T> WithPersisting()
        {
            builder.WithPersisting();
            return this;
        }

        public SydenorStringCacheBuilder<T> WithoutPersisting()
        {
            builder.WithoutPersisting();
            return this;
        }

        public SydenorStringCacheBuilder<T> WithInvalidateDataOnStartUp()
        {
            builder.WithInvalidateDataOnStartUp();
            return this;
        }

        public SydenorStringCacheBuilder<T> WithoutInvalidateDataOnStartUp()
        {
            builder.WithoutInvalidateDataOnStartUp();
            return this;
        }

        public SydenorStringCacheBuilder<T> WithHeavyLoad()
        {
            builder.WithHeavyLoad();
            return this;
        }

        /// <summary>
        /// Each call runs BuildComposite again and wraps its result in a new cache object, so
        /// calling Build twice gives two separate wrapper instances.
        /// </summary>
        public ISydenorCache<T> Build()
        {
            return new BasicSydenorAppStringKeyCache<T>(builder.BuildComposite());
        }
    }
}
