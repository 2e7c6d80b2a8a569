// Stand-in for Syncfusion.XForms.Android.PopupLayout's renderer set-up: the Forms popup stand-in needs no native part, so Init does nothing.
namespace Syncfusion.XForms.Android.PopupLayout
{
    public static class SfPopupLayoutRenderer
    {
        public static void Init()
        {
        }
    }
}
