/*
 * Event signature passing a macro mode number as an int.
 */
namespace SOLRATRA.FX.Core.Common
{
    public delegate void OnModeChangedEvent(object sender, int arg);
}
