/*
 * Button sets a popup dialog can show; OKCancel is the zero default.
 */
namespace loadpad.Popup
{
    public enum DialogButtons
    {
        OKCancel,
        YesNoWithAscii,
        OK
    }
}
