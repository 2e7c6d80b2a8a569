/*
 * Hosts a measurement and transfer screen for a collection of BLE devices, backed by an ObmModel
 * that receives this page so it can call back into it. The model is registered on construction and
 * becomes the binding context. The page reflows its grid between portrait and landscape, and
 * exposes progress and busy-indicator methods that queue their UI updates onto the main thread.
 * The model reference is dropped when the page disappears, so later handlers must check it for
 * null.
 */
using System;
using System.Collections.ObjectModel;
using loadpad.Classes;
using loadpad.Helpers;
using loadpad.Interfaces;
using loadpad.Popup;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace loadpad
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OBMWindow : ContentPage
    {
        private ObmModel _model;

        public OBMWindow(ObservableCollection<IBleDevice> devices, bool continueExisting )
        {
            InitializeComponent();

            // The page passes itself so the model can drive the progress bar and busy indicator
            // below.
            _model = new ObmModel(devices, continueExisting, this);
            _model.Register();

            BindingContext = _model;
            NavigationPage.SetHasBackButton(this, false);
        }

        /// <summary>
        /// Clearing the reference makes the back handler's null check skip the dialog once the page
        /// is gone.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            _model = null;
        }

        /// <summary>
        /// Returning true always swallows the system back press; the page is popped only after the
        /// user confirms while DownloadRequired is true.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (_model != null && _model.DownloadRequired)
                {
                    if (await TwoButtonsDialog.Show($"Leave this page?{Environment.NewLine}No data will be saved.", "", "Ok", "Cancel"))
                    {
                        // Unregistering before PopAsync detaches the model while the page is still
                        // current.
                        _model?.Unregister();
                        await Navigation.PopAsync();
                    }
                }
            });

            return true;
        }

        private void ContentPageSizeChanged(object sender, EventArgs e)
        {
            // A square page (width equal to height) takes the landscape branch.
            if (this.Width < this.Height)
            {
                OuterGrid.RowDefinitions[2].Height = new GridLength(3, GridUnitType.Star);
                // Portrait collapses column 1 to zero width and stacks the labels in row 2 beneath
                // the buttons in row 1.
                OuterGrid.ColumnDefinitions[1].Width = new GridLength(0, GridUnitType.Absolute);
                Grid.SetRow(MeasurementButtons, 1);
                Grid.SetRow(MeasurementLabels, 2);
                Grid.SetColumn(MeasurementLabels, 0);
                Grid.SetRowSpan(MeasurementLabels, 1);
                Grid.SetRow(TransferLabels, 2);
                Grid.SetColumn(TransferLabels, 0);
                Grid.SetRowSpan(TransferLabels, 1);
            }
            else
            { 
                OuterGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
                // Landscape reopens column 1 and moves both label groups there, spanning four rows
                // beside the buttons.
                OuterGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                Grid.SetRow(MeasurementButtons, 2);
                Grid.SetRow(MeasurementLabels, 0);
                Grid.SetColumn(MeasurementLabels, 1);
                Grid.SetRowSpan(MeasurementLabels, 4);
                Grid.SetRow(TransferLabels, 0);
                Grid.SetColumn(TransferLabels, 1);
                Grid.SetRowSpan(TransferLabels, 4);
            }
        }

        public void SetProgressVisible(bool visible)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                TransferProgressBar.IsVisible = visible;
            });
        }

        /// <summary>
        /// Xamarin.Forms ProgressBar expects values from 0 to 1, so 0.5 shows half filled.
        /// </summary>
        public void SetProgress(double value)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                TransferProgressBar.Progress = value;
            });
        }

        public void ShowBusyIndicator(string message)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                Utilities.ShowProgress(BusyIndicator, message, false);
            });
        }

        public void HideBusyIndicator()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                Utilities.HideProgress(BusyIndicator);
            });
        }
    }
}
