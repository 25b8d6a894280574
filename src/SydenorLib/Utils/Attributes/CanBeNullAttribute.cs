using System;

namespace SydenorLib.Utils.Attributes
{
    /// <summary>Marks a value that may be null.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Parameter
                    | AttributeTargets.Method | AttributeTargets.ReturnValue)]
    public sealed class CanBeNullAttribute : Attribute
    {
    }
}
