/*
 * Collects a sensor number and a correction factor from two text entries for the device passed to
 * the constructor. It sends them to the device as a correction command, waits 400 ms, and then
 * sends a save command. Done closes the popup.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using loadpad.Interfaces;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Color = Xamarin.Forms.Color;

namespace loadpad.Popup
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CorrectionPopup
    {
        private readonly IBleDevice currentDevice;

        public CorrectionPopup(IBleDevice device)
        {
            InitializeComponent();
            currentDevice = device;
            BindingContext = this;
        }

        private async void SetButtonClick(object sender, EventArgs e)
        {
            // Either entry being empty leaves the handler without sending anything.
            if (SensNum.Text == null || CorrF.Text == null) return;
            try
            {
                ushort sensorNum = Convert.ToUInt16(SensNum.Text.Trim());
                int corrF = Convert.ToInt32(CorrF.Text.Trim());
                // The 400 ms pause keeps the correction command and the save command from going
                // out back to back.
                currentDevice.SendAdvancedCalibrationCorrectionFactorCommand(sensorNum, corrF);
                await Task.Delay(400);
                currentDevice.SendSaveAdvancedCalibrationCorrectionFactorCommand();
                DependencyService.Get<IMainActivity>().MakeLongToast("Correction is saved");
            }
            catch (Exception ex)
            {
                switch (ex)
                {
                    // Only a parse failure shows a toast. An OverflowException, for example sensor
                    // "70000" beyond ushort range, is caught but shows nothing.
                    case FormatException formatException:
                        DependencyService.Get<IMainActivity>().MakeLongToast("Invalid format");
                        break;
                }
            }
        }

        private async void DoneButtonClick(object sender, EventArgs e)
        {
            await Navigation.RemovePopupPageAsync(this);
        }
    }
}
