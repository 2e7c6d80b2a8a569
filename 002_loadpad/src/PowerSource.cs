/*
 * Power source kinds with explicit codes, from Battery 0 through Other 4.
 */
namespace loadpad
{
    public enum PowerSource
    {
        Battery = 0,
        Ac = 1,
        Usb = 2,
        Wireless = 3,
        Other = 4
    }
}
