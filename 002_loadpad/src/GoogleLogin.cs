using Xamarin.Forms;

namespace loadpad
{
    /// <summary>
    /// The page whose platform renderer signs in to Google.
    /// </summary>
    public class GoogleLogin : ContentPage
    {
    }
}
