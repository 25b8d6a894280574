namespace SydenorLib.Utils.Formatters
{
    public enum UnitFormat
    {
        /// <summary>Plain text: the number, a space and the unit symbol, with no markup around the unit.</summary>
        NumberOnly
    }
}
