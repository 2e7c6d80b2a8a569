/*
 * Content page code-behind that only loads its XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace loadpad
{
	public partial class Video : ContentPage
	{
		public Video()
		{
			InitializeComponent();
		}
	}
}
