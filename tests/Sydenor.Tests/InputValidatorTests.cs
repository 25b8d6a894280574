/*
 * Checks InputValidator on a width field with a range condition and an equality condition. A
 * padded in-range 5 passes with no message. A value failing both returns both messages, joined by
 * a line break in the order the conditions were added. A comma decimal fails, and validating an
 * unregistered field throws.
 */
using System.Collections.Generic;
using Sydenor.Utils;
using Xunit;

namespace Sydenor.Tests
{
    public class InputValidatorTests
    {
        [Fact]
        public void RangeAcceptsInvariantNumbersWithinBoundsAndCollectsEveryFailedMessage()
        {
            var validator = new InputValidator();
            validator.AddValidation("width", new List<Condition>
            {
                new ConditionRange(1, 10, () => "out of range"),
                new ConditionEqual(() => "5", "must be five"),
            });

            Assert.True(validator.Validate("width", " 5 "));
            Assert.Null(validator.GetErrorMessage("width"));

            Assert.False(validator.Validate("width", "10.5"));
            Assert.Equal("out of range" + System.Environment.NewLine + "must be five", validator.GetErrorMessage("width"));

            Assert.False(validator.Validate("width", "5,0"));
            Assert.Throws<System.Exception>(() => validator.Validate("height", "1"));
        }
    }
}
