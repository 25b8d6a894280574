/*
 * Runs all registered refreshables on the UI thread every two seconds once Start is called, and
 * skips a tick while the previous run is still in progress. A ManualResetEventSlim marks the
 * manager as idle when set and busy when reset. The tick resets it before scheduling the run, and
 * the scheduled work sets it again in a finally block, even if Run throws.
 */
using System ;
using System.Threading ;
using SydenorLib.Logging ;
using NLog ;
using SydenorLib.Utils.Threading ;
using Caliburn.Micro ;
using JetBrains.Annotations ;

namespace Sydenor.Backend.Refreshing
{
    [UsedImplicitly]
    public class RefreshManager : IDisposable
    {
        private static readonly TimeSpan Period = TimeSpan.FromSeconds(2);

        private readonly Timer timer;
        bool isDisposed = false;
        private readonly Refreshables refreshables = new Refreshables();
        private readonly ManualResetEventSlim mre = new ManualResetEventSlim(true);

        public RefreshManager()
        {
            // A Timer created with only a callback does not fire until Start sets its due time and
            // period.
            timer = new Timer((TimerCallback)new TimerCallbackMonitor(TimerTick));
        }

        public void Start()
        {
            if (isDisposed)
                return;

            // The first tick fires at once and later ticks follow every Period; after Dispose this
            // does nothing.
            timer.Change(TimeSpan.Zero, Period);
        }

        public void Register(IRefreshable obj)
        {
            refreshables.Register(obj);
        }

        private void TimerTick(object state)
        {
            if (!mre.Wait(0))
                return;
            mre.Reset();
			Execute.BeginOnUIThread(async () =>
			{
				try{
					await refreshables.Run();
				}finally{
					mre.Set();
				}
            });
        }

        public void Dispose()
        {
            if (isDisposed)
                return;

            timer.Dispose();
			mre.Dispose();
			isDisposed = true;
        }
    }
}
