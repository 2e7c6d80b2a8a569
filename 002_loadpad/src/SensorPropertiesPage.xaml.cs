/*
 * Page for editing a device's side, sensor type, multi-sensor layout and time per frame. Three
 * buttons form a radio group whose pressed member is marked by downStyle, and the constructor
 * presses the one matching the device. Done parses the three entries as bytes, writes them to the
 * device object, packs them into one integer for SendSaveSensorPropertiesDataCommand and closes
 * the page. Invalid input shows a toast and keeps the page open.
 */
using System;
using CommonLib.Classes;
using CommonLib.Interfaces;
using loadpad.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace loadpad
{
    public partial class SensorProperties : ContentPage
    {
        private readonly IBleDevice _device;
        /// <summary>
        /// Both styles come from the application resources. The buttons are compared to them by
        /// reference, so these instances mark the state.
        /// </summary>
        private readonly Style downStyle = (Style)Application.Current.Resources["DownButtonStyle"];
        private readonly Style upStyle = (Style)Application.Current.Resources["UpButtonStyle"];
        public SensorProperties(IBleDevice device)
        {
            InitializeComponent();

            _device = device;

            switch (device.LeftRight)
            {
                case LeftRightEnum.Left:
                    // Calling the click handler sets the initial style, but the change is queued
                    // to the main thread rather than applied right away.
                    SensorButtonClick(ButtonL, EventArgs.Empty);
                    break;
                case LeftRightEnum.Right:
                    SensorButtonClick(ButtonR, EventArgs.Empty);
                    break;
                case LeftRightEnum.None:
                    SensorButtonClick(ButtonN, EventArgs.Empty);
                    break;
            }

            SensorTypeEntry.Text = _device.SensorType.ToString();
            MultiSensorLayoutEntry.Text = _device.MultiSensorLayout.ToString();
            TimePerFrameEntry.Text = _device.TimePerFrame.ToString();

            Title = _device.FriendlyName + " - Sensor properties";
        }

        private void SensorButtonClick(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Matches on button text, so the buttons' captions must read Left, Right and None
                // in any letter case. Pressing the button that is already down changes nothing.
                string text = ((Button)sender).Text.ToUpper();
                if (text == "LEFT")
                {
                    if (ButtonL.Style == upStyle)
                    {
                        ButtonL.Style = downStyle;
                        ButtonR.Style = upStyle;
                        ButtonN.Style = upStyle;
                    }
                }
                if (text == "RIGHT")
                {
                    if (ButtonR.Style == upStyle)
                    {
                        ButtonL.Style = upStyle;
                        ButtonR.Style = downStyle;
                        ButtonN.Style = upStyle;
                    }
                }
                if (text == "NONE")
                {
                    if (ButtonN.Style == upStyle)
                    {
                        ButtonL.Style = upStyle;
                        ButtonR.Style = upStyle;
                        ButtonN.Style = downStyle;
                    }
                }
            });
        }

        private async void DoneButtonClick(Object sender, EventArgs e)
        {
            // Stays None when no button is down.
            LeftRightEnum LR = LeftRightEnum.None;
            try
            {
                if (ButtonL.Style == downStyle)
                {
                    LR = LeftRightEnum.Left;
                }
                else if (ButtonR.Style == downStyle)
                {
                    LR = LeftRightEnum.Right;
                }
                else if (ButtonN.Style == downStyle)
                {
                    LR = LeftRightEnum.None;
                }
                
                byte sensType;
                byte multiSensLayout;
                byte timePerFrame;

                // Each entry must hold an integer from 0 to 255. For example, "256" or an empty
                // entry fails, and then nothing is saved or sent.
                if (byte.TryParse(SensorTypeEntry.Text, out sensType)
                    && byte.TryParse(MultiSensorLayoutEntry.Text, out multiSensLayout)
                    && byte.TryParse(TimePerFrameEntry.Text, out timePerFrame))
                {
                    _device.LeftRight = LR;
                    _device.SensorType = sensType;
                    _device.MultiSensorLayout = multiSensLayout;
                    _device.TimePerFrame = timePerFrame;

                    byte leftRight = 0;

                    switch (LR)
                    {
                        case LeftRightEnum.Left:
                            leftRight = 0x01;
                            break;
                        case LeftRightEnum.Right:
                            leftRight = 0x02;
                            break;
                        default:
                        case LeftRightEnum.None:
                            leftRight = 0x00;
                            break;
                    }

                    // Layout goes in the high nibble and side in the low one. The byte cast keeps
                    // only the layout's low 4 bits, so layout 3 with Right gives 0x30 + 0x02 =
                    // 0x32.
                    byte msl = (byte)(multiSensLayout << 4);
                    msl = (byte)(msl + leftRight);

                    // From low to high, the bytes are type, layout-and-side, then time per frame.
                    // Type 5, 0x32 and 10 give 0x0A3205 = 668165, and the result always fits in an
                    // int.
                    int value = Convert.ToInt32(sensType + (ushort)(msl << 8) + (uint)(timePerFrame << 16));

                    // The device object already holds the new values before the command is sent.
                    _device.SendSaveSensorPropertiesDataCommand(value);

                    await Navigation.PopAsync(false);
                }
                else
                {
                    DependencyService.Get<IMainActivity>().MakeLongToast("Invalid format");
                }
            }
            catch (FormatException)
            {
                DependencyService.Get<IMainActivity>().MakeLongToast("Invalid format");
            }
            catch(Exception exc)
            {
            }
        }

        private async void CancelButtonClick(Object sender, EventArgs e)
        {
            await Navigation.PopAsync(false);
        }
    }
}
