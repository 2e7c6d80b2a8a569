/*
 * Lets the user view and edit the settings of one BLE device. The constructor reads the device's
 * common characteristics, binds the page to it, and shows or hides controls by sensor count and
 * sync mode. OnAppearing loads the area text and the resolution, and OnDisappearing writes the
 * area back, saves the device and restores the resolution. Calibration, colour choice, advanced
 * settings and area setup each open another page. Calibration and colour results come back through
 * MessagingCenter subscriptions that remove themselves after one message.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Services;
using Rg.Plugins.Popup.Extensions;
using loadpad.Popup;
using loadpad.Classes;
using CommonLib.Interfaces;
using CommonLib.Classes;
using loadpad.Interfaces;
using loadpad.Helpers;

namespace loadpad
{
	public partial class ConfigPage : ContentPage
	{
		private IBleDevice _device;
		public IBleDevice Device
		{
			get { return _device; }
		}

		private Page page;
		private int resolution;

		public ConfigPage (IBleDevice device, Page prevPage)
		{
			InitializeComponent ();

			// Android gets the telephone keyboard and other platforms the numeric one.
			SensorAreaEntry.Keyboard = App.IsAndroid ? Keyboard.Telephone : Keyboard.Numeric;

			_device = device;
            _device.ReadCommonCharacteristics();

			BindingContext = Device;

			page = prevPage;

			MinScanPeriodLabel.Text = $">={Device.TimePerFrame}";
			AreasButton.IsVisible = Device.SensorCount > 1;
			AreasLabel.Text = Device.SensorCount == 1 ? "Number of areas" : "Define color and name";

			// The area entry appears only when pressure replaces forces, the device has exactly
			// one sensor and it is not a sync device.
			bool enableForce = LibGlobalSettings.Settings.PressureInsteadOfForces && Device.SensorCount == 1 && !Device.IsSyncDevice;
			SensorAreaEntry.IsVisible = enableForce;
			SensorAreaLabel.IsVisible = enableForce;

			TapGestureRecognizer totalColorGestureRecognizer = new TapGestureRecognizer ();
			totalColorGestureRecognizer.NumberOfTapsRequired = 1;
			totalColorGestureRecognizer.Tapped += (sender, e) =>
			    {
			        DefineTotalClick(sender, e);
			    };
			TotalColorBoxView.GestureRecognizers.Add (totalColorGestureRecognizer);
		}

		protected override void OnAppearing ()
		{
			base.OnAppearing ();

			// Captured here so that OnDisappearing can put this value back after Save.
			resolution = Device.Resolution;

			SensorAreaEntry.Text = Device.Area.Value.ToString();

			CalibrateButton.IsEnabled = !Device.IsSyncDevice;
			AdvancedButton.IsEnabled = !Device.IsSyncDevice;
		}

		protected override void OnDisappearing ()
		{
			// Text that does not parse goes through SafeStringToFloat rather than raising here.
			Device.Area.Value = Utilities.SafeStringToFloat(SensorAreaEntry.Text);

			Device.Save ();
			// Runs after Save, so the resolution returns to the value read when the page appeared.
			Device.Resolution = resolution;

			base.OnDisappearing ();
		}

		void OnPageSizeChanged (object sender, EventArgs args)
		{
			// Shown only in landscape, where width exceeds height.
			FakeLayout.IsVisible = this.Width > this.Height;
		}

		private async void CalibrateButtonClick(object sender, EventArgs e)
		{
			if (Device == null)
				return;

			Action<IBleDevice> calibratedAction = new Action<IBleDevice>(
				async (IBleDevice obj) =>
				{
					// Unsubscribing first makes each push handle one Calibrated message, so
					// repeated clicks do not stack handlers.
					MessagingCenter.Unsubscribe<IBleDevice> (this, "Calibrated");
					if (App.IsAndroid)
                    {
                        try
                        {
                            // On Android this page pops the calibration page itself, and any
                            // navigation error is ignored.
                            await Navigation.PopAsync(true);
                        }
						catch(Exception)
                        { }
					}
                    page?.ForceLayout();
				});
			MessagingCenter.Subscribe<IBleDevice> (this, "Calibrated", calibratedAction, null);

            try
            {
                await Navigation.PushAsync(new CalibratePage( Device ), true);
            }
            catch(Exception exc)
            {
                App.Logger.WriteDebugLog("CalibrateButtonClick error", exc);
            }
		}

		private async void AdvancedButtonClick(object sender, EventArgs e)
		{
			// The dialog accepts only one fixed input, and the advanced page opens only after the
			// popup has closed with a good password.
			var passDialog = new InputDialog(DialogButtons.OKCancel, value => (value == "81675"), "", "", "Enter the password:");
			await Navigation.PushPopupAsync(passDialog, false);
			await passDialog.PopupClosedTask;
			if (!passDialog.PasswordIsGood)
				return;
			await Navigation.PushAsync(new AdvancedPage(Device), false);
		}

		private void RenameInsoleClick(object sender, EventArgs e)
		{
			InsoleNameFrame.IsVisible = true;
		}

		private void SaveNameButtonClick(object sender, EventArgs e)
		{
			// The name goes to the device first, then to the local model and the page title.
			Device.SendSaveNameCommand(NewInsoleName.Text);
			Device.Name = NewInsoleName.Text;
			Title = Device.Name;

			InsoleNameFrame.IsVisible = false;
		}

		private void CancelButtonClick(object sender, EventArgs e)
		{
			InsoleNameFrame.IsVisible = false;
		}

		private async void DefineTotalClick(object sender, EventArgs e)
		{
			Action<SelectColorPage> SelectColorPageAction = new Action<SelectColorPage> 
			(
				(SelectColorPage obj) =>
				{
					// The device is saved only when the colour actually changed, but the
					// subscription is removed in either case.
					if (Device.TotalColor != obj.Selected)
					{
						Device.TotalColor = obj.Selected;
						TotalColorBoxView.BackgroundColor = obj.Selected;
						Device.Save();
					}
					MessagingCenter.Unsubscribe<SelectColorPage> (this, "ColorSelected");
				}
			);
			MessagingCenter.Subscribe<SelectColorPage> (this, "ColorSelected", SelectColorPageAction, null);
			await Navigation.PushAsync (new SelectColorPage (Device.TotalColor), false);
		}

		private async void DefineAreasClick(object sender, EventArgs e)
		{
			await Navigation.PushAsync (new AreasConfigPage (Device), false);
		}
	}
}
