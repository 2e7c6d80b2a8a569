/*
 * Color picker page: a 7 by 4 grid of labels painted from ColorTable.ExistingColors, where a tap
 * stores the label's color in Selected and shows it in SelectedColorView. On disappearing it sends
 * "ColorSelected" with the page as sender, so subscribers can read Selected from it.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace loadpad
{
    public partial class SelectColorPage
    {
        private Color selected;

        public Color Selected
        {
            get => selected;
            // The preview update is posted to the main thread, whichever thread sets the value.
            private set
            {
                selected = value;
                Device.BeginInvokeOnMainThread(() => { SelectedColorView.BackgroundColor = selected; });
            }
        }

        private readonly int ColCount = 7;
        private readonly int RowCount = 4;

        public SelectColorPage(Color startColor)
        {
            InitializeComponent();

            BindingContext = this;

            Selected = startColor;

            for (int colI = 0; colI < ColCount; colI++)
            {
                for (int rowI = 0; rowI < RowCount; rowI++)
                {
                    // Colors are taken column by column: column 2, row 1 reads index 2 * 4 + 1 =
                    // 9, so the table needs at least 28 entries.
                    ColorGrid.Children.Add(new Label() { Text = "       ", BackgroundColor = ColorTable.ExistingColors[colI * RowCount + rowI], HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand }, colI, rowI);
                }
            }

            var tapGestureRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1
            };
            // One recognizer serves all labels, and sender is the tapped label.
            tapGestureRecognizer.Tapped += (sender, e) =>
            {
                Selected = (sender as Label).BackgroundColor;
            };

            foreach (View view in ColorGrid.Children)
            {
                (view as Label).GestureRecognizers.Add(tapGestureRecognizer);
            }
        }

        protected override void OnDisappearing()
        {
            MessagingCenter.Send(this, "ColorSelected");

            base.OnDisappearing();
        }
    }
}
