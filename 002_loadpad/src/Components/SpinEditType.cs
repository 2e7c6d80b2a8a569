/*
 * Enumerates the kinds a spin edit can take, numbered from zero.
 */
namespace loadpad.Components
{
    public enum SpinEditType
    {
        Hour,
        MinSec,
        Millisec,
        Custom
    }
}
