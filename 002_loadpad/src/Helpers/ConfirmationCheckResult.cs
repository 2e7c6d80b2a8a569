/*
 * Outcome of IBleDevice.WaitForConfirmation; Unknown is the zero default value.
 */
namespace loadpad.Helpers
{
    public enum ConfirmationCheckResult
    {
        Unknown,
        Confirmed,
        NotConfirmed
    }
}
