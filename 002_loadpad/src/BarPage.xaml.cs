using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace loadpad
{
    /// <summary>
    /// The live bar view of a measurement: one bar per sensor.
    /// </summary>
    public partial class BarPage : ContentPage
    {
        private readonly TaskCompletionSource<bool> _closed = new TaskCompletionSource<bool>();

        public BarPage(MainPageSecondTry parent, DateTime start, double maximum)
        {
            InitializeComponent();
        }

        public bool IsPresent { get; private set; }

        public Task PopupClosedTask => _closed.Task;

        public float CurrentTime { get; private set; }

        public void SetStartButtonText(string text)
        {
        }
    }
}
