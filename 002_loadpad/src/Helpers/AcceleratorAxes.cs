/*
 * Names the three accelerometer axes, numbered zero to two in order.
 */
namespace loadpad.Helpers
{
    public enum AcceleratorAxes
    {
        accX,
        accY,
        accZ
    }
}
