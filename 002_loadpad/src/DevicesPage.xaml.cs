/*
 * Page that lists Bluetooth devices through a DevicesViewModel; taps select or deselect a device,
 * and a button per device opens ConfigPage. The toMain flag tells OnDisappearing whether the page
 * is being left for good or only covered by ConfigPage. Only when it is left for good is
 * DevicesWindowGone raised, carrying whether the saved list state differs from Model.OldListState.
 * The model is registered while the page is shown and unregistered as it disappears.
 */
using System;
using loadpad.Classes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace loadpad
{
    public partial class DevicesPage : ContentPage
    {
        public delegate void DevicesWindowGoneEventHandler(object sender, Helpers.DevicesWindowEventArgs e);
        public event DevicesWindowGoneEventHandler DevicesWindowGone;

        public DevicesViewModel Model;

        private bool toMain;

        public DevicesPage(NovelDevicesList devices)
        {
            toMain = true;

            InitializeComponent();

            BindingContext = Model = new DevicesViewModel(devices, this);

            // The button text follows the ButtonText property of the view model set as
            // BindingContext.
            BipedalCalibrationButton.SetBinding(Button.TextProperty, new Binding("ButtonText"));
        }

        /// <summary>
        /// Only on iOS can the layout be narrow. Pixel width is divided by density (0 taken as 1)
        /// to get device-independent units, e.g. 1125 / 3 = 375. Below 400, with the page taller
        /// than wide, the second button is shown instead of the first.
        /// </summary>
        private void SetButtonsVisibility()
        {
            bool narrow = false;
            if (App.IsIOS)
            {
                var di = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo;
                double w = di.Width / (di.Density == 0 ? 1 : di.Density);
                narrow = w < 400 && Width < Height;
            }
            BipedalCalibrationButton.IsVisible = !narrow;
            BipedalCalibrationButton2.IsVisible = narrow;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            Model.Prepare();
            Model.Register();
        }

        /// <summary>
        /// Unregisters before saving, so no model messages arrive while the list is persisted.
        /// Whether the page goes to the main screen is read before the save, which may outlast the
        /// push of ConfigPage.
        /// </summary>
        protected override async void OnDisappearing()
        {
            Model.Unregister();
            var leavingToMain = toMain;
            await Model.Devices.Save();

            if (leavingToMain)
            {
                bool devicelistchanged = Model.OldListState != Model.Devices.GetListState();
                DevicesWindowGone?.Invoke(this, new Helpers.DevicesWindowEventArgs(devicelistchanged));
            }

            base.OnDisappearing();
        }

        private void OnPageSizeChanged(object sender, EventArgs args)
        {
            SetButtonsVisibility();
        }

        /// <summary>
        /// Taps on a StackLayout end after the cast, so only Image taps toggle selection, and
        /// toggling a connected device also disconnects it.
        /// </summary>
        internal void OnCheckBoxTapped(object sender, EventArgs e)
        {
            Interfaces.IBleDevice actual;
            var image = sender as Image;
            if (image != null)
            {
                actual = (Interfaces.IBleDevice)image.BindingContext;
            }
            else
            {
                actual = (Interfaces.IBleDevice)((StackLayout)sender).BindingContext;
            }

            if (actual == null)
            {
                return;
            }

            if (!(sender is Image))
                return;

            Model.CurrentDevice = actual;
            actual.IsSelected = !actual.IsSelected;
            if (actual.IsConnected)
            {
                actual.Disconnect();
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true swallows the back press, so the page can't be left while a connection
            // is in progress.
            if (Model.IsConnecting)
            {
                return true;
            }

            return base.OnBackButtonPressed();
        }

        internal async void ConfigureButtonClick(Object sender, EventArgs e)
        {
            Model.CurrentDevice = (Interfaces.IBleDevice)((Button)sender).CommandParameter;
            if (Model.CurrentDevice == null)
            {
                return;
            }

            // Cleared so the OnDisappearing raised by the push fires no DevicesWindowGone; the
            // finally restores it even if the push throws.
            toMain = false;
            try
            {
                await Navigation.PushAsync(new ConfigPage(Model.CurrentDevice, this), false);
            }
            finally
            {
                toMain = true;
            }
        }
    }
}
