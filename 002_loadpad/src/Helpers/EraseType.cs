/*
 * Erase scope passed to SendEraseFlashCommand; values are explicit, so All is 250.
 */
namespace loadpad.Helpers
{
    public enum EraseType
    {
        All = 250,
        Used = 1,
        Last = 2
    }
}
