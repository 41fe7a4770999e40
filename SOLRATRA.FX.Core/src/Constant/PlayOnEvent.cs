/*
 * When an animation sequence plays. Static is 0, the value unset fields hold.
 */
namespace SOLRATRA.FX.Core.Constant
{
    public enum PlayOnEvent
    {
        Static,
        OnKeyPress,
        OnKeyRelease
    }
}
