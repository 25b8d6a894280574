namespace SydenorLib.Utils.Formatters
{
    public enum DecimalPlacesFormat
    {
        /// <summary>Up to the given number of decimal places, without trailing zeros (1.5, 2).</summary>
        MaximumDecimalPlaces,

        /// <summary>Always the given number of decimal places (1.50, 2.00).</summary>
        WholeDecimalPlaces
    }
}
