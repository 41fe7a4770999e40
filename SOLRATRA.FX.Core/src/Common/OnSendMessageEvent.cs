/*
 * Event signature carrying a text message, as IDeviceManager's SendMessage does.
 */
namespace SOLRATRA.FX.Core.Common
{
    public delegate void OnSendMessageEvent(object sender, string message);
}
