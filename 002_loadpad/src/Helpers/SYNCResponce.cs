/*
 * States for IBleDevice.SyncForResponceStop; the numbering skips 1, so IsStopped is 2.
 */
namespace loadpad.Helpers
{
    public enum SYNCResponce
    {
        Disabled = -1,
        InProgess = 0,
        IsStopped = 2
    }
}
