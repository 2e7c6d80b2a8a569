/*
 * Code-behind that loads the compiled XAML header showing a trial's start and end times.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace loadpad.Components
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class StatisticHeader : ContentView
  {
    public StatisticHeader ()
    {
      InitializeComponent ();
    }
  }
}
