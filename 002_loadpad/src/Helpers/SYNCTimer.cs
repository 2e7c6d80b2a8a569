/*
 * State for IBleDevice.SynchForTimer, -1 disabled and 1 enabled; zero, the default, has no name.
 */
namespace loadpad.Helpers
{
    public enum SYNCTimer
    {
        TimerDisabled = -1,
        TimerEnabled = 1
    }
}
