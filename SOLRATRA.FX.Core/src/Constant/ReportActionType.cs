/*
 * Two report actions given the bit values 1 and 2 without a Flags attribute.
 */
namespace SOLRATRA.FX.Core.Constant
{
    public enum ReportActionType
    {
        SystemThemeSaved = 1 << 0,
        SystemThemeLoaded = 1 << 1
    }
}
