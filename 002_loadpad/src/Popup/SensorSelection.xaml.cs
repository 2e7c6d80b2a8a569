/*
 * Builds a list of buttons for choosing the biofeedback sensor from the given device descriptions.
 * Which buttons appear depends on the global AudioOn and IsPressurePresent settings. Each button's
 * Id maps to a (device name, index) pair. A click broadcasts that pair through MessagingCenter as
 * "sensorIsSelected", stores it in sensorForBiofeedback, and closes the popup.
 */
using System.Collections.Generic;
using loadpad.Helpers;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace loadpad.Popup
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SensorSelection
    {
        private readonly IPdoDeviceDescription[] deviceDescriptions;
        /// <summary>
        /// Index 0 means the whole device, j + 1 means zone j, and -1 marks the closing none/ok
        /// button.
        /// </summary>
        private readonly Dictionary<System.Guid, (string, int)> buttonIds;

        internal (string, int) sensorForBiofeedback;

        public bool CanSelect { get; set; }
        public SensorSelection(IPdoDeviceDescription[] deviceDescriptions)
        {
            InitializeComponent();
            this.deviceDescriptions = deviceDescriptions;
            buttonIds = new Dictionary<System.Guid, (string, int)>();
            // ("", -1) is the no-selection value until a button is clicked.
            sensorForBiofeedback = ("", -1);
            CanSelect = true;
            CreateDialog();
        }

        private void CreateDialog()
        {
            ParentLayout.Children.Clear();
            var title = new Label() { Text = "Set biofeedback", FontAttributes = FontAttributes.Bold };
            ParentLayout.Children.Add(title);
            var forceFeedback = CommonLib.Classes.LibGlobalSettings.Settings.AudioOn == CommonLib.Classes.AudioOnType.Force;
            var description = new Label
            {
                Text = forceFeedback
                    ? "Select sensor for biofeedback"
                    : CommonLib.Classes.LibGlobalSettings.Settings.IsPressurePresent
                        ? "Select pressure instead of ave pressure (for the sensor with more that one area)"
                        : "Feedback for averaged force only for total insole"
            };
            ParentLayout.Children.Add(description);
            for (byte i = 0; i < deviceDescriptions.Length; i++)
            {
                // Devices with an empty name get no buttons.
                if (deviceDescriptions[i].DeviceName == "") continue;
                var deviceName = deviceDescriptions[i].DeviceName;
                // The whole-device button appears when pressure data is absent or the device has a
                // single sensor.
                if (!CommonLib.Classes.LibGlobalSettings.Settings.IsPressurePresent || deviceDescriptions[i].SensorCount == 1)
                {
                    AddButton(deviceName, "", 0);
                }

                if (forceFeedback)
                {
                    //только для стелек с более чем одним элементом
                    if (deviceDescriptions[i].SensorCount <= 1) continue;
                    for (var j = 0; j < deviceDescriptions[i].SensorCount; j++)
                        AddButton(deviceName, $" - {deviceDescriptions[i].Zones[j].Name}", j + 1);
                }
            }
            // CanSelect is computed before the closing button is added, so it is true only if at
            // least one sensor button exists.
            CanSelect = buttonIds.Count > 0;
            // The closing button is registered like the others, so clicking it sends a pair
            // holding its padded caption and -1.
            AddButton(CanSelect ? "   none   " : "   ok   ", "", -1);
        }

        private void AddButton(string deviceName, string suffix, int index)
        {
            var button = new Button() { Text = deviceName + suffix, Style = (Style)Application.Current.Resources["BaseButtonStyle"] };
            button.Clicked += ButtonClicked;
            ParentLayout.Children.Add(button);
            buttonIds.Add(button.Id, (deviceName, index));
        }

        private async void ButtonClicked(object sender, System.EventArgs e)
        {
            sensorForBiofeedback = ("", -1);
            var id = ((Button)sender).Id;
            if (buttonIds.ContainsKey(id))
            {
                // Every button created by AddButton is in buttonIds, so the message is sent for
                // any click, including the closing button.
                sensorForBiofeedback = buttonIds[id];
                MessagingCenter.Send(this, "sensorIsSelected", sensorForBiofeedback);
            }
            await Navigation.RemovePopupPageAsync(this);
        }

    }
}
