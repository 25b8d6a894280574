/*
 * Names a choice between metric and imperial units.
 */
namespace SydenorLib.Utils.Units
{
    public enum UnitSystem
    {
        Metric,
        Imperial
    }
}
