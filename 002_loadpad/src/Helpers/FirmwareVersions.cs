/*
 * Firmware generations by position: v3 is 1 and v4 is 2, not their digits.
 */
namespace loadpad.Helpers
{
    public enum FirmwareVersions
    {
        v1,
        v3,
        v4
    }
}
