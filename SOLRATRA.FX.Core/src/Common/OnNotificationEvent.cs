/*
 * Sender-only event signature, used by the device connect and disconnect events.
 */
namespace SOLRATRA.FX.Core.Common
{
    public delegate void OnNotificationEvent(object sender);
}
