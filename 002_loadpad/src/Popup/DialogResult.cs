/*
 * Answer a popup dialog returns; Ok is zero, so an unset result reads as Ok.
 */
namespace loadpad.Popup
{
    public enum DialogResult
    {
        Ok,
        Cancel,
        Yes,
        YesWithAscii,
        No
    }
}
