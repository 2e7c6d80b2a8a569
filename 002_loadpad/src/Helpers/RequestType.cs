/*
 * Request codes with explicit numbers, from None at 0 to Start at 6.
 */
namespace loadpad.Helpers
{
    public enum RequestType
    {
        None = 0,
        Stop = 1,
        Size = 2,
        Data = 3,
        Status = 4,
        EraseFlash = 5,
        Start = 6
    }
}
