/*
 * Implements the advanced settings screen for one BLE device. It edits the reconnect time kept in
 * the global settings, sends name, power and erase commands, and opens the sensor properties page
 * and the correction popup. While the page is shown it is registered as the device's callback,
 * which is how the flash erase learns it has finished: the click handler sends the command and
 * polls a flag, and OnForceData sets that flag when the confirmation code arrives.
 */
using System;
using System.Threading.Tasks;
using CommonLib.Classes;
using loadpad.Classes;
using loadpad.Helpers;
using loadpad.Interfaces;
using loadpad.Popup;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;

namespace loadpad
{
    public partial class AdvancedPage : ContentPage, ICallback
    {
        readonly IBleDevice _device;
        /// <summary>
        /// Set by OnForceData, polled by WaitForConfirmation, and cleared before each erase
        /// request.
        /// </summary>
        private bool wasConfirmed;

        public AdvancedPage(IBleDevice device)
        {
            InitializeComponent();

            _device = device;

            BindingContext = _device;

            ReconnectTime.Text = LibGlobalSettings.Settings.ReconnectTime.ToString();
            LabelSensorName.Text = "Set sensor name (<= 6 chars)";
            // The OBM controls are shown only for firmware v4; for other versions they stay hidden
            // but are still moved by OnPageSizeChanged.
            OBMLayout.IsVisible = _device.FirmwareVersion == FirmwareVersions.v4;
            Title = string.Format("{0} - Advanced mode", _device.FriendlyName);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Registration is what lets OnForceData receive the erase confirmation; it is undone
            // in OnDisappearing.
            _device.RegisterCallback(this);
        }

        protected override void OnDisappearing()
        {
            _device.RefreshCharacteristics();
            _device.UnregisterCallback(this);
            base.OnDisappearing();
        }

        private void OnPageSizeChanged(object sender, EventArgs args)
        {
            // Portrait, for example 400 wide by 800 high, puts OBMLayout in row 1 below the other
            // controls and collapses column 1; landscape puts it in column 1 beside them and
            // collapses row 1.
            if (Width < Height)
            {
                grid.RowDefinitions[1].Height = GridLength.Auto;
                grid.ColumnDefinitions[1].Width = new GridLength(0, GridUnitType.Absolute);
                Grid.SetRow(OBMLayout, 1);
                Grid.SetColumn(OBMLayout, 0);
            }
            else
            {
                grid.RowDefinitions[1].Height = new GridLength(0, GridUnitType.Absolute);
                grid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                Grid.SetRow(OBMLayout, 0);
                Grid.SetColumn(OBMLayout, 1);
            }
        }

        void SetButtonClick(object sender, System.EventArgs e)
        {
            SetNameAndPower();
        }

        private void SetNameAndPower()
        {
            try
            {
                // Power and name are handled independently: an empty field is skipped, and a power
                // value that is not an integer is skipped without a message while the name may
                // still be sent.
                var power = BLEPowerEntry.Text;
                if (!string.IsNullOrWhiteSpace(power))
                {
                    if (int.TryParse(power, out var p))
                    {
                        _device.SendSetBLEPowerCommand(p);
                        DependencyService.Get<IMainActivity>().MakeLongToast("BLE power was set");
                    }
                }

                var name = SensorNameEntry.Text;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    _device.SendSaveNameCommand(name);
                    DependencyService.Get<IMainActivity>().MakeLongToast("Name was set");
                }
            }
            catch (Exception e)
            {
                // Only a FormatException from the send calls shows a toast; any other exception is
                // caught and ends the method without notice, so a failure in the power step also
                // skips the name step.
                if (e is FormatException)
                {
                    DependencyService.Get<IMainActivity>().MakeLongToast("Format is incorrect");
                }
            }
        }

        // Save chsnges and go to previous page
        private async void DoneButtonClick(object sender, System.EventArgs e)
        {
            // A reconnect time that does not parse leaves the stored setting unchanged, and the
            // page closes either way.
            if (int.TryParse(ReconnectTime.Text, out var reconnectTime))
            {
                LibGlobalSettings.Settings.ReconnectTime = reconnectTime;
                LibGlobalSettings.Settings.Save();
            }
            await Navigation.PopAsync(false);
        }

        private async void SensorButtonClick(object sender, System.EventArgs e)
        {
            await Navigation.PushAsync(new SensorProperties(_device), false);
        }

        private async void CorrectionButtonClick(object sender, System.EventArgs e)
        {
            await Navigation.PushPopupAsync(new CorrectionPopup(_device), false);
        }

        private async void EraseFlashButtonClick(object sender, System.EventArgs e)
        {
            if (!await TwoButtonsDialog.Show("All flash memory will be erased. Continue?", "", "Ok", "Cancel"))
            {
                return;
            }

            // Cleared first so that a confirmation left over from an earlier erase cannot end the
            // new wait at once.
            wasConfirmed = false;
            _device.SendEraseFlashCommand(EraseType.All);
            App.Logger.WriteDebugLog(new LogBuilder().Init("SendEraseFlashCommand", "EraseFlashButtonClick").AddDevice(_device));
            // Done, erase and back navigation are blocked so the page stays open, and registered
            // as the callback, until the wait ends.
            DoneButton.IsEnabled = false;
            EraseFlash.IsEnabled = false;
            WaitLabel.IsVisible = true;
            NavigationPage.SetHasBackButton(this, false);

            try
            {
                // On timeout no toast is shown; the finally block still restores the controls and
                // the back button.
                if (!await WaitForConfirmation())
                    return;

                DependencyService.Get<IMainActivity>().MakeLongToast("Erasing is finished");
            }
            finally
            {
                DoneButton.IsEnabled = true;
                EraseFlash.IsEnabled = true;
                WaitLabel.IsVisible = false;
                NavigationPage.SetHasBackButton(this, true);
            }
        }

        /// <summary>
        /// Polls wasConfirmed every 50 ms and returns true once OnForceData sets it, or false after
        /// 600 seconds, about 12,000 polls.
        /// </summary>
        private async Task<bool> WaitForConfirmation()
        {
            var start = DateTime.Now;
            const int flashTimeoutSeconds = 600;
            var timeout = TimeSpan.FromSeconds(flashTimeoutSeconds);

            while (!wasConfirmed)
            {
                await Task.Delay(50);
                if (DateTime.Now - start > timeout)
                {
                    return false;
                }
            }

            return wasConfirmed;
        }

        private async void ReservedLabelTapped(object sender, System.EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(ReservedEntry2.Text))
                return;

            if (!int.TryParse(ReservedEntry2.Text, out var command))
                return;

            // Only the number 230 has an effect; other values or non-integer text are ignored, and
            // the firmware erase is sent only after the user confirms.
            if (command == 230)
            {
                if (!await TwoButtonsDialog.Show("ATTENTION! Firmware will be erased! Continue?", "", "Ok", "Cancel"))
                    return;

                _device.SendEraseFirmwareCommand();
                ReservedLabel.TextColor = Color.CornflowerBlue;
            }
        }

        #region Callback

        public void OnConnecting(IBleDevice device)
        {

        }

        public void OnConnected(IBleDevice device)
        {

        }

        public void OnConnectFailed(IBleDevice device, string msg)
        {

        }

        public void OnDisconnected(IBleDevice device)
        {

        }

        public void OnDeviceInfoAvailable()
        {

        }

        public void OnForceData(IBleDevice device, IRawMeasurementData data)
        {
            App.Logger.WriteDebugLog(new LogBuilder().Init($"ResponceCode: {data.ResponceCode}", "OnForceData").AddDevice(device));
            // Setting the flag here is what lets WaitForConfirmation return true; other response
            // codes are only logged.
            if (data.IsService && data.ResponceCode == IBleDevice.FlashErasedConfirmationCode)  // erase flash complete
            {
                wasConfirmed = true;
            }
        }

        public void OnBatteryLow(IBleDevice device)
        {
            device.ProceedLowBatteryCase();
        }

        #endregion
    }
}
