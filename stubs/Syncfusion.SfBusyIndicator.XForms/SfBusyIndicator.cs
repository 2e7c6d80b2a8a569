// Stand-in for Syncfusion.SfBusyIndicator.XForms: a view that holds its busy state and title, drawing nothing.
using Xamarin.Forms;

namespace Syncfusion.SfBusyIndicator.XForms
{
    public enum AnimationTypes
    {
        CircularMaterial
    }

    public class SfBusyIndicator : View
    {
        public static readonly BindableProperty IsBusyProperty =
            BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(SfBusyIndicator), false);

        public static readonly BindableProperty TitleProperty =
            BindableProperty.Create(nameof(Title), typeof(string), typeof(SfBusyIndicator), null);

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public double Duration { get; set; }

        public AnimationTypes AnimationType { get; set; }

        public Color TextColor { get; set; }

        public double ViewBoxWidth { get; set; }

        public double ViewBoxHeight { get; set; }
    }
}
