/*
 * Event signature reporting progress as an integer percent, as firmware flashing does.
 */
namespace SOLRATRA.FX.Core.Common
{
    public delegate void OnProgressChangedEvent(object sender, int percent);
}
