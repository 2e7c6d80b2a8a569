/*
 * Walks a device through calibration in four steps: zero while unloaded, load with a known weight,
 * zero again, then save after a password prompt. Each step sends its command through
 * WaitForConfirmation with CalibrationFailed as the failure callback. Only on confirmation are the
 * buttons for the next step enabled, which keeps the steps in order. A timer blinks a marker until
 * calibration starts. Leaving the page refreshes the device, stores the typed weight and
 * broadcasts a "Calibrated" message.
 */
using loadpad.Helpers;
using loadpad.Interfaces;
using loadpad.Popup;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace loadpad
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CalibratePage : ContentPage
    {
        /// <summary>
        /// Set when the first zero step begins, and cleared on failure, after the second zero and
        /// after saving; the blink timer also reads it.
        /// </summary>
        bool calibrationStarted = false;

        readonly IBleDevice CurrentDevice;

        public CalibratePage(IBleDevice device)
        {
            InitializeComponent();
            WeightEntry.Keyboard = App.IsAndroid ? Keyboard.Telephone : Keyboard.Numeric;
            try
            {
                CurrentDevice = device;
                Title = "Calibration for " + CurrentDevice.FriendlyName;
                if (App.Pad)
                {
                    UnloadFlabel.Text = "Please unload " + device.DeviceName;
                    Loadlabel.Text = "Please load " + device.DeviceName + " with bodyweight";
                    UnloadSlabel.Text = "Please unload " + device.DeviceName;
                }
                // Shows the stored body weight with three decimals, so 70 appears as "70.000".
                WeightEntry.Text = CommonLib.Classes.LibGlobalSettings.Settings.BodyWeight.ToString("F03");
                WeightUnits.Text = "[" + CommonLib.Classes.LibGlobalSettings.Settings.Units.ToString() + "]";
                // Lists every resolution name and preselects the one whose value equals the
                // device's current resolution.
                foreach (var r in ResolutionTable.Resolutions)
                {
                    ResolutionPicker.Items.Add(r.Key);
                    if (r.Value == device.Resolution)
                    {
                        ResolutionPicker.SelectedItem = ResolutionPicker.Items.Last();
                    }
                }
                SetupBlinking();
            }
            catch (Exception ex)
            {
                Utilities.TrackError(ex);
            }
        }

        public void WeightChanged(object sender, EventArgs args)
        {
            // Ignoring events with no change stops the reformatting from reacting to its own
            // rewrite of the text.
            if (((TextChangedEventArgs)args).OldTextValue == ((TextChangedEventArgs)args).NewTextValue) return;
            (sender as Entry).Text = Utilities.MakeNumericString((sender as Entry).Text);
        }

        private void SetupBlinking()
        {
            // Toggles the marker every 500 ms on the main thread; returning false ends the timer,
            // so blinking stops for good at the first tick after calibrationStarted turns true.
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                Device.BeginInvokeOnMainThread(() => QuestionMark.IsVisible = !QuestionMark.IsVisible);
                return !calibrationStarted;
            });
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            // Runs on every exit, so the device is refreshed and listeners get "Calibrated" even
            // when nothing was saved.
            CurrentDevice.RefreshCharacteristics();
            GlobalSettings.UpdateWeightAndSave(WeightEntry.Text);
            MessagingCenter.Send(CurrentDevice, "Calibrated");
            base.OnDisappearing();
        }

        private void OnPageSizeChanged(object sender, EventArgs args)
        {
            // In portrait, additionalData moves below the main content into row 1 and column 1
            // collapses; in landscape it sits beside the content and row 1 collapses.
            if (Width < Height)
            {
                grid.RowDefinitions[1].Height = GridLength.Auto;
                grid.ColumnDefinitions[1].Width = new GridLength(0, GridUnitType.Absolute);
                Grid.SetRow(additionalData, 1);
                Grid.SetColumn(additionalData, 0);
            }
            else
            {
                grid.RowDefinitions[1].Height = new GridLength(0.0, GridUnitType.Absolute);
                grid.ColumnDefinitions[1].Width = new GridLength(1.0, GridUnitType.Star);
                Grid.SetRow(additionalData, 0);
                Grid.SetColumn(additionalData, 1);
            }
        }

        /// <summary>
        /// Returns the buttons to the starting state, so only the first zero step can run next.
        /// </summary>
        private void CalibrationFailed()
        {
            CalibrationStatus.Text = "Calibration failed! Please try again.";
            CalibrationStatus.TextColor = Color.Red;
            Zero1Button.IsEnabled = true;
            LoadButton.IsEnabled = false;
            Zero2Button.IsEnabled = false;
            SaveButton.IsEnabled = false;
            calibrationStarted = false;
        }

        private async void Zero1ButtonClicked(object sender, EventArgs e)
        {
            if (CurrentDevice == null) return;
            calibrationStarted = true;
            // Any result other than Confirmed leaves the buttons unchanged here; resetting them is
            // left to the failure callback.
            if (await CurrentDevice.WaitForConfirmation(0,
                () => CurrentDevice.SendZeroMeasurementCommand(),
                () => CalibrationFailed(),
                5) != ConfirmationCheckResult.Confirmed) return;
            CalibrationStatus.Text = "Not saved!";

            Zero1Button.IsEnabled = false;
            LoadButton.IsEnabled = true;
            SaveButton.IsEnabled = false;
        }

        private async void LoadButtonClicked(object sender, EventArgs e)
        {
            if (CurrentDevice == null) return;
            //Calibrate the scale
            short parameter;
            double resolutionMultiplier;
            // For a weight of 700 N and a multiplier of 10, the new protocol sends 700*5/10 = 350
            // and the old one sends 700*10 = 7000; the short cast truncates any fraction.
            if (CurrentDevice.IsNewProtocol())
            {
                resolutionMultiplier = ResolutionTable.GetMultiplierS3((string)ResolutionPicker.SelectedItem);
                parameter = (short)((GetCurrentWeight() * 5) / resolutionMultiplier);
            }
            else
            {
                resolutionMultiplier = ResolutionTable.GetMultiplier((string)ResolutionPicker.SelectedItem);
                parameter = (short)(GetCurrentWeight() * resolutionMultiplier);
            }
            // The chosen multiplier is stored on the device alongside the command that uses it.
            CurrentDevice.Multiplier = resolutionMultiplier;

            if (await CurrentDevice.WaitForConfirmation(1,
                () => CurrentDevice.SendCalibrateTheSensorCommand(parameter, GetCurrentResolution()),
                () => CalibrationFailed(),
                5) != ConfirmationCheckResult.Confirmed) return;
            CalibrationStatus.Text = "Not saved!";

            LoadButton.IsEnabled = false;
            Zero2Button.IsEnabled = true;
        }

        private async void Zero2ButtonClicked(object sender, EventArgs e)
        {
            if (CurrentDevice == null) return;
            if (await CurrentDevice.WaitForConfirmation(0,
                () => CurrentDevice.SendZeroMeasurementCommand(),
                () => CalibrationFailed(),
                5) != ConfirmationCheckResult.Confirmed) return;
            CalibrationStatus.Text = "Not saved!";

            // After the second zero, saving is enabled and the first zero is enabled again so
            // calibration can restart.
            Zero1Button.IsEnabled = true;
            Zero2Button.IsEnabled = false;
            SaveButton.IsEnabled = true;
            calibrationStarted = false;
        }

        private async void SaveButtonClicked(object sender, EventArgs e)
        {
            if (CurrentDevice == null) return;
            // The dialog checks input against a fixed string; PasswordIsGood is read only after
            // the popup closes.
            var passDialog = new InputDialog(DialogButtons.OKCancel, (value) => value == "7007", "", "Verify", "Please enter password:");
            await Navigation.PushPopupAsync(passDialog, false);
            await passDialog.PopupClosedTask;
            if (!passDialog.PasswordIsGood) return;
            if (await CurrentDevice.WaitForConfirmation(3,
                () => CurrentDevice.SendSaveCalibrationDataCommand(),
                () => CalibrationFailed(),
                5) != ConfirmationCheckResult.Confirmed) return;
            CalibrationStatus.Text = "Saved.";
            CalibrationStatus.TextColor = Color.Green;

            Zero1Button.IsEnabled = true;
            SaveButton.IsEnabled = false;
            // After a confirmed save, the device's sensor properties are updated and it takes the
            // resolution picked on this page.
            CurrentDevice.UpdateSensorPropertiesCommand();
            CurrentDevice.Resolution = GetCurrentResolution();
            calibrationStarted = false;
        }

        private float GetCurrentWeight()
        {
            // The weight is typed in the user's units and converted to newtons; text that does not
            // parse gives 0, so the load step sends a parameter of 0.
            if (float.TryParse(WeightEntry.Text, out float load))
            {
                return GlobalSettings.WeightInNewtons(load);
            }
            return 0f;
        }

        private byte GetCurrentResolution()
        {
            // Maps the picker's selected name to the byte resolution sent with the calibrate
            // command.
            return ResolutionTable.GetResolution((string)ResolutionPicker.SelectedItem);
        }
    }
}
