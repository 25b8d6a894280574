/*
 * Defines an attribute with no members, so only its presence carries meaning.
 */
using System;

namespace Sydenor.Utils
{
    public class ObsoleteRunningModeAttribute : Attribute
    {
    }
}
