/*
 * Which part of a device's configuration changed, numbered 0 to 4 in declared order.
 */
namespace SOLRATRA.FX.Core.Constant
{
    public enum ConfigElement
    {
        GroupingMode,
        UIAssets,
        WorkingMode,
        Configuration,
        Settings
    }
}
