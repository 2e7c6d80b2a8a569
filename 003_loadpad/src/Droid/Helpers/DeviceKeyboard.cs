/*
 * Registered with the Xamarin.Forms DependencyService, this class shows the soft keyboard by
 * asking the system InputMethodManager to toggle soft input with the Forced flag.
 */
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using loadpad.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(loadpad.Droid.Helpers.DeviceKeyboard))]
namespace loadpad.Droid.Helpers
{
    public class DeviceKeyboard : IShowKeyboard
    {
        public void ShowKeyboard()
        {
            InputMethodManager imm = (InputMethodManager)Android.App.Application.Context.GetSystemService(Context.InputMethodService);
            imm.ToggleSoftInput(ShowFlags.Forced, HideSoftInputFlags.None);
        }
    }
}
