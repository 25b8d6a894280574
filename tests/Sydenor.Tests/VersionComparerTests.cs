/*
 * Checks VersionComparer ordering: numeric parts compare by value, and a fourth part decides the
 * result only when all parts are forced, as they are by default.
 */
using Sydenor.Backend.Updater;
using Xunit;

namespace Sydenor.Tests
{
    public class VersionComparerTests
    {
        [Fact]
        public void PartsCompareAsNumbersWhereBothAreNumbers()
        {
            Assert.True(VersionComparer.Compare("1.10.0", "1.9.3") > 0);
            // The third parts differ only in their suffix, and beta orders after alpha.
            Assert.True(VersionComparer.Compare("2.0.0-beta", "2.0.0-alpha") > 0);
            Assert.Equal(0, VersionComparer.Compare("3.2.1", "3.2.1"));
        }

        [Fact]
        public void ExtraPartsCountOnlyWhenAllPartsAreForced()
        {
            Assert.True(VersionComparer.Compare("1.2.0.5", "1.2.0") > 0);
            Assert.Equal(0, VersionComparer.Compare("1.2.0.5", "1.2.0", forceAllParts: false));
        }
    }
}
