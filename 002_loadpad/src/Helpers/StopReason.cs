/*
 * Stop reasons; ByPhone takes zero implicitly, and ReleaseSpi is explicitly 20.
 */
namespace loadpad.Helpers
{
    public enum StopReason
    {
        ByPhone,
        FlashFull = 1,
        BatteryEmpty = 2,
        ReleaseSpi = 20
    }
}
