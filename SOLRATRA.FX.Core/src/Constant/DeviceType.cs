/*
 * Device categories with explicit numbers. No member is zero, so an unset DeviceType field holds a
 * value that names no category.
 */
namespace SOLRATRA.FX.Core.Constant
{
    public enum DeviceType
    {
        Chassis = 1,
        Keyboard = 2,
        Mouse = 3,
        Monitor = 4,
        Headset = 5,
        InternalKeyboard = 6,
        GraphicAmplifier = 7,
        Peripheral = 8,
        Custom = 99
    }
}
