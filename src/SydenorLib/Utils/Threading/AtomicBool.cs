/*
 * Stores the bool as int 0 or 1 so that Interlocked can read and write it atomically.
 */
using System.Threading;

namespace SydenorLib.Utils.Threading
{
    public struct AtomicBool
    {
        private int value;

        public bool Value
        {
            get => Interlocked.CompareExchange(ref value, 0, 0) == 1;
            set => Interlocked.Exchange(ref this.value, value ? 1 : 0);
        }
    }
}
