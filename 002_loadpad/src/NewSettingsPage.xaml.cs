/*
 * Keeps the shared global settings object in step with a tabbed settings page and shows or hides
 * dependent controls from the current switch states. The constructor binds the page to the
 * settings. It then passes the stored weight units, area units and measurement mode through the
 * same click handlers the buttons use, so the pressed styles match the stored values. Toggle
 * handlers rerun UpdateInterface, which derives the enabled and visible state of dependent
 * controls. When the page disappears it saves the body weight and sends two refresh messages. Both
 * connection tests run through one guard that blocks overlapping tests and shows a busy indicator.
 */
using System;
using System.Threading.Tasks;
using CommonLib.Classes;
using loadpad.Classes;
using loadpad.Helpers;
using Syncfusion.SfBusyIndicator.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace loadpad {
	public partial class NewSettingsPage : TabbedPage {
		/// <summary>
		/// Set while a connection test runs; MakeTest returns at once while it is true, so a second
		/// click during a test does nothing.
		/// </summary>
		private bool isTested;
		/// <summary>
		/// Selected and unselected button looks, read once from application resources; each button
		/// group gives downStyle to its chosen button and upStyle to the rest.
		/// </summary>
		readonly Style downStyle = (Style)Application.Current.Resources["DownButtonStyle"];
		readonly Style upStyle = (Style)Application.Current.Resources["UpButtonStyle"];

		public NewSettingsPage () {
			InitializeComponent ();

			// Read before the design-mode check, but in the designer the constructor returns right
			// after InitializeComponent, with no keyboards, binding or unit styling applied.
			var globals = (GlobalSettings)LibGlobalSettings.Settings;
			if (DesignMode.IsDesignModeEnabled) {
				return;
			}

			// On Android these numeric entries get the telephone keyboard, elsewhere the numeric
			// one.
			var numericWeightKeyboard = App.IsAndroid ? Keyboard.Telephone : Keyboard.Numeric;
			SubjectWeight.Keyboard = numericWeightKeyboard;
			LowerThresholdMeasureBox.Keyboard = numericWeightKeyboard;
			LowerThresholdFileBox.Keyboard = numericWeightKeyboard;
			LowerLimitBox.Keyboard = numericWeightKeyboard;
			UpperLimitBox.Keyboard = numericWeightKeyboard;
			LowerPressureLimitBox.Keyboard = numericWeightKeyboard;
			UpperPressureLimitBox.Keyboard = numericWeightKeyboard;

			VideoOptions.IsVisible = App.Video; // Display video2 Option only if custom video2 is available
			BindingContext = globals;
			PedopedVersion.Text = $"Software version: {DependencyService.Get<IVersionData>().GetDescription()}";

			// One recognizer is shared by BWData and SubjectBWLabel, so tapping either one opens
			// the body-weight frame and refreshes the force-as-body-weight row for the current
			// pressure switch.
			var subjectBWTapGestureRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
			subjectBWTapGestureRecognizer.Tapped += (sender, e) => {
				BWDataFrame.IsVisible = true;
				SetForceAsxBWVisibility();
			};
			BWData.GestureRecognizers.Add(subjectBWTapGestureRecognizer);
			SubjectBWLabel.GestureRecognizers.Add(subjectBWTapGestureRecognizer);

			MaxMeasurementTime.Text = $"Measurement time(<= {Consts.MaxMeasurementTime})[s]:";

			// Video shift and quality are copied by hand rather than bound; if the picker index
			// changes here, OnPickerSelectedIndexChanged writes the same value back.
			VideoShiftMS.Text = globals.VideoShift.ToString();
			VideoQualityList.SelectedIndex = globals.VideoQuality;

			UpdateInterface ();
			
			// The stored units are passed as the sender, so oldUnits and the new units in
			// UnitsButtonClick are equal on this call; a value outside the three cases leaves all
			// three buttons unstyled.
			switch (globals.Units) {
				case WeightUnits.N: UnitsButtonClick (UnitsNewtonButton, null); break;
				case WeightUnits.lbs: UnitsButtonClick (UnitsLbsButton, null); break;
				case WeightUnits.kg: UnitsButtonClick (UnitsKgButton, null); break;
			}

			// The area handlers ignore their sender, so the page itself is passed.
			switch (globals.AreaUnits) {
				case AreaUnits.cm2: UnitsCm2ButtonClick (this, null); break;
				case AreaUnits.mm2: UnitsMm2ButtonClick (this, null); break;
				case AreaUnits.in2: UnitsIn2ButtonClick (this, null); break;
			}

			iCloudStackLayout.IsVisible = App.IsIOS;

			InactivityStackLayout.IsVisible = DependencyService.Get<IMainActivity>().CanRunBackgroundTask();

			switch (globals.DefaulMeasurementMode) {
				case DefaulMeasurementMode.Ask: ModeButtonClick(ModeAskButton, null); break;
				case DefaulMeasurementMode.Obm: ModeButtonClick(ModeObmButton, null); break;
				case DefaulMeasurementMode.Stream: ModeButtonClick(ModeStreamButton, null); break;
			}
		}

		/// <summary>
		/// A blank interval box resets IntervalLength to 10; the typed weight is then saved, and
		/// two messages with empty payloads are sent under the Page type so listening pages can
		/// refresh.
		/// </summary>
		protected override void OnDisappearing() {
			if (string.IsNullOrWhiteSpace(IntervalLengthBox.Text)) {
				LibGlobalSettings.Settings.IntervalLength = 10;
			}

			GlobalSettings.UpdateWeightAndSave(SubjectWeight.Text);

			MessagingCenter.Send<Page, string> (this, "needSelectSensor", "");
			MessagingCenter.Send<Page, string> (this, "needUpdateYvalue", "");

			base.OnDisappearing ();
		}

		/// <summary>
		/// Portrait (for example 400 wide by 800 high) collapses column 1 to zero width and moves
		/// the extra data block under the main one in row 1. Landscape collapses row 1 and gives
		/// column 1 a star width, so the block sits beside the main one with wider spacing.
		/// </summary>
		void OnPageSizeChanged (object sender, EventArgs args) {
			if (Width < Height) { // portrait
				gridBasic.RowDefinitions [1].Height = GridLength.Auto;
				gridBasic.ColumnDefinitions [1].Width = new GridLength (0, GridUnitType.Absolute);
				Grid.SetRow (additionalDataBasic, 1);
				Grid.SetColumn (additionalDataBasic, 0);

				gridAdvanced.RowDefinitions [1].Height = GridLength.Auto;
				gridAdvanced.ColumnDefinitions [1].Width = new GridLength (0, GridUnitType.Absolute);
				Grid.SetRow (additionalDataAdvanced, 1);
				Grid.SetColumn (additionalDataAdvanced, 0);

				gridBasic.ColumnSpacing = 2;
				gridAdvanced.ColumnSpacing = 2;
			} else { // landscape
				gridBasic.RowDefinitions [1].Height = new GridLength (0, GridUnitType.Absolute);
				gridBasic.ColumnDefinitions [1].Width = new GridLength (1, GridUnitType.Star);
				Grid.SetRow (additionalDataBasic, 0);
				Grid.SetColumn (additionalDataBasic, 1);

				gridAdvanced.RowDefinitions [1].Height = new GridLength (0, GridUnitType.Absolute);
				gridAdvanced.ColumnDefinitions [1].Width = new GridLength (1, GridUnitType.Star);
				Grid.SetRow (additionalDataAdvanced, 0);
				Grid.SetColumn (additionalDataAdvanced, 1);

				gridBasic.ColumnSpacing = 12;
				gridAdvanced.ColumnSpacing = 12;
			}
		}

		/// <summary>
		/// All six biofeedback buttons follow the biofeedback switch, and the two autostore
		/// sub-switches follow the autostoring switch. The pressure setting swaps the force limit
		/// boxes for the pressure limit boxes.
		/// </summary>
		void UpdateInterface() {
			SoundButton.IsEnabled = BiofeedbackSwitch.IsToggled;
			VibrateButton.IsEnabled = BiofeedbackSwitch.IsToggled;
			BiofeedbackGoodButton.IsEnabled = BiofeedbackSwitch.IsToggled;
			BiofeedbackBadButton.IsEnabled = BiofeedbackSwitch.IsToggled;
			AudioForceButton.IsEnabled = BiofeedbackSwitch.IsToggled;
			AudioAveButton.IsEnabled = BiofeedbackSwitch.IsToggled;

			WithASCIISwitch.IsEnabled = AutostoringSwitch.IsToggled;
			WithCommentsSwitch.IsEnabled = AutostoringSwitch.IsToggled;
			AreaUnitsLayout.IsEnabled = LibGlobalSettings.Settings.PressureInsteadOfForces;
			AreaUnitsLayout.IsVisible = false;

			var usePressure = LibGlobalSettings.Settings.PressureInsteadOfForces;
			MaxForceBox.IsVisible = !usePressure;
			UpperLimitBox.IsVisible = !usePressure;
			LowerLimitBox.IsVisible = !usePressure;

			MaxPressureBox.IsVisible = usePressure;
			UpperPressureLimitBox.IsVisible = usePressure;
			LowerPressureLimitBox.IsVisible	= usePressure;

			ShowSumOfInsoleForcesSwitch.IsEnabled = !usePressure;
			UpdateWeightCaptions();
		}

		/// <summary>
		/// Rounds to at most two decimals, so a weight of 72.456 kg shows as "72.46 kg " and 70
		/// shows as "70 kg ".
		/// </summary>
		void UpdateWeightCaptions() {
			SubjectBWLabel.Text = LibGlobalSettings.Settings.BodyWeight.ToString ("0.##") + " "
			                    + LibGlobalSettings.Settings.Units.ToString () + " ";
			BWunitsLabel.Text = LibGlobalSettings.Settings.Units.ToString ();
		}

		void ShowForceLinesSwitchToggled (object sender, ToggledEventArgs args) {
			LibGlobalSettings.Settings.ShowForceLines = args.Value;
		}

		void BiofeedbackSwitchToggled (object sender, ToggledEventArgs args) { UpdateInterface (); }

		/// <summary>
		/// Like the other paired button handlers below, this only restyles the pair and writes no
		/// setting itself.
		/// </summary>
		void SoundButtonClick (object sender, EventArgs e) {
			SoundButton.Style = downStyle;
			VibrateButton.Style = upStyle;
		}

		void VibrateButtonClick (object sender, EventArgs e) {
			VibrateButton.Style = downStyle;
			SoundButton.Style = upStyle;
		}

		void AutostoringSwitchToggled (object sender, ToggledEventArgs args) {
			// Turning autostoring off also clears its two sub-options, so they start off whenever
			// it is enabled again; turning it on (also when the stored value is bound) keeps them.
			UpdateInterface ();
			if (!args.Value) {
				WithASCIISwitch.IsToggled = false;
				WithCommentsSwitch.IsToggled = false;
			}
		}

		void BiofeedbackGoodButtonClick (object sender, EventArgs e) {
			BiofeedbackGoodButton.Style = downStyle;
			BiofeedbackBadButton.Style = upStyle;
		}

		void BiofeedbackBadButtonClick (object sender, EventArgs e) {
			BiofeedbackBadButton.Style = downStyle;
			BiofeedbackGoodButton.Style = upStyle;
		}

		/// <summary>
		/// The weight is saved before UpdateInterface, whose captions read BodyWeight from the
		/// settings.
		/// </summary>
		void HideFrameButtonClick (object sender, EventArgs e) {
			BWDataFrame.IsVisible = false;

			GlobalSettings.UpdateWeightAndSave(SubjectWeight.Text);
			UpdateInterface ();
		}

		/// <summary>
		/// Saves the typed weight first, so the text is read in the units that were active before
		/// this click.
		/// </summary>
		void UnitsButtonClick (object sender, EventArgs e) {
			GlobalSettings.UpdateWeightAndSave(SubjectWeight.Text);

			var isNewton = (sender == UnitsNewtonButton);
			var isPounds = (sender == UnitsLbsButton);
			// Any sender other than the newton or pound button counts as kilograms.
			var isKilogram = (sender == UnitsKgButton);

			UnitsNewtonButton.Style = isNewton ? downStyle : upStyle;
			UnitsLbsButton.Style = isPounds ? downStyle : upStyle;
			UnitsKgButton.Style = isKilogram ? downStyle : upStyle;

			// Captured before the overwrite so the body weight can be converted from the previous
			// units to the new ones.
			var oldUnits = LibGlobalSettings.Settings.Units;
			if(isNewton) LibGlobalSettings.Settings.Units = WeightUnits.N;
			else if(isPounds) LibGlobalSettings.Settings.Units = WeightUnits.lbs;
			else LibGlobalSettings.Settings.Units = WeightUnits.kg;
			LibGlobalSettings.Settings.BodyWeight = Helpers.Utilities.ConvertWeight(LibGlobalSettings.Settings.BodyWeight
					, oldUnits, LibGlobalSettings.Settings.Units); 

			UpdateWeightCaptions();
			// Written back without a format string, so the entry can show more digits than the
			// rounded caption.
			SubjectWeight.Text = LibGlobalSettings.Settings.BodyWeight.ToString();
		}

		void AveragePeakForceSwitchToggled (object sender, ToggledEventArgs args) {
			UpdateInterface ();
		}

		void RedBlueButtonClick (object sender, EventArgs e) {
			RedBlueButton.Style = downStyle;
			BlueRedButton.Style = upStyle;
		}

		void BlueRedButtonClick (object sender, EventArgs e) {
			BlueRedButton.Style = downStyle;
			RedBlueButton.Style = upStyle;
		}

		void AudioForceButtonClick (object sender, EventArgs e) {
			AudioForceButton.Style = downStyle;
			AudioAveButton.Style = upStyle;
		}

		void AudioAveButtonClick (object sender, EventArgs e) {
			AudioAveButton.Style = downStyle;
			AudioForceButton.Style = upStyle;
		}

		/// <summary>
		/// The picker index is stored directly as the video quality value.
		/// </summary>
		void OnPickerSelectedIndexChanged(object sender, EventArgs e) {
			var globals = (GlobalSettings)LibGlobalSettings.Settings;
			globals.VideoQuality = VideoQualityList.SelectedIndex;
		}

		/// <summary>
		/// The three area unit handlers only restyle the buttons; none of them assigns AreaUnits.
		/// </summary>
		void UnitsCm2ButtonClick (object sender, EventArgs e) {
			UnitsCm2Button.Style = downStyle;
			UnitsMm2Button.Style = upStyle;
			UnitsIn2Button.Style = upStyle;
		}

		void UnitsMm2ButtonClick (object sender, EventArgs e) {
			UnitsCm2Button.Style = upStyle;
			UnitsMm2Button.Style = downStyle;
			UnitsIn2Button.Style = upStyle;
		}

		void UnitsIn2ButtonClick (object sender, EventArgs e) {
			UnitsCm2Button.Style = upStyle;
			UnitsMm2Button.Style = upStyle;
			UnitsIn2Button.Style = downStyle;
		}

		void UsePressureSwitchToggled (object sender, ToggledEventArgs e) {
			SetForceAsxBWVisibility();
			UpdateInterface ();
		}

		/// <summary>
		/// The force-as-body-weight row is shown only while the pressure switch is off.
		/// </summary>
		void SetForceAsxBWVisibility() {
			ForceAsxBW.IsVisible = !UsePressureSwitch.IsToggled;
			ForceAsxBWLabel.IsVisible = !UsePressureSwitch.IsToggled;
		}

		/// <summary>
		/// The file-server probe needs a non-blank address and a nonzero port, and it reports
		/// success only if the client connects while requesting a file list. The web probe needs
		/// only the address.
		/// </summary>
		async void BtnTestConn_Clicked(object sender, EventArgs e) {
			await MakeTest(async () => {
				var serverReady = false;
				var addressFilled = !string.IsNullOrWhiteSpace(LibGlobalSettings.Settings.Server_IP);
				ClearImage(ServerBox);
				if (addressFilled && LibGlobalSettings.Settings.Port_id != 0) {
					var srvClient = new loadpad.ServerTransfer.ConnectionToServer();
					await srvClient.RunClient(null, ServerTransfer.TypeOfMessage.GetFileList, -1, null);
					serverReady = srvClient.IsConnected;
				}
				SetImage(ServerBox, serverReady);

				ClearImage(WebBox);
				serverReady = false;
				if (addressFilled) {
					var signalRViewModel = new SignalRViewModel { image = WebBox };
					try {
						await Task.Yield();
						// Connection errors are swallowed, so the finally block reads IsConnected
						// to decide the result.
						await signalRViewModel.Connect();
					} catch (Exception) {
					} finally {
						serverReady = signalRViewModel.IsConnected;
						// We need to keep SW to dispose SignalRViewModel at least after 3 secs
						// after TestConnection set
						Device.StartTimer(TimeSpan.FromSeconds(3.0), () => {
							if(!signalRViewModel.TestConnection)
								SetImage(WebBox, false);
							signalRViewModel.Dispose();
							return false;
						});
					}
				}	
			});
		}

		async void BtnTestOwnCloudClicked(object sender, EventArgs e) {
			await MakeTest(async () => {
				ClearImage(OwnCloudTestImage);
				// ConfigureAwait(false) lets the continuation run off the UI thread, so SetImage
				// dispatches the image change to the main thread.
				var isConnected = await Classes.OwnCloudServer.TestAsync().ConfigureAwait(false);
				SetImage(OwnCloudTestImage, isConnected);
			});
		}

		/// <summary>
		/// Image updates go through the main thread because test callbacks may run on background
		/// threads.
		/// </summary>
		private void ClearImage(Image image) {
			Device.BeginInvokeOnMainThread(() => image.Source = null);
		}

		private void SetImage(Image image, bool condition) {
			var sourceStr = condition ? "connected.png" : "not_connected.png";
			Device.BeginInvokeOnMainThread(() => image.Source = sourceStr);
		}

		/// <summary>
		/// The finally block clears the guard, enables both test buttons and hides the progress
		/// indicator even when the action throws.
		/// </summary>
		private async Task MakeTest(Func<Task> action) {
			if(isTested)
				return;
			isTested = true;
			BtnTestConn.IsEnabled = false;
			BtnTestOwnCloud.IsEnabled = false;
			Helpers.Utilities.ShowProgress(BusyIndicator, "Testing...", true);
			try {
				await action();
			} finally {
				isTested = false;
				BtnTestConn.IsEnabled = true;
				BtnTestOwnCloud.IsEnabled = true;
				Helpers.Utilities.HideProgress(BusyIndicator);
			}

		}

		/// <summary>
		/// Resets the flag on every toggle, whether the switch turns on or off.
		/// </summary>
		private void GoogleDriveSwitchToggled(object sender, ToggledEventArgs args) {
			GoogleDriveRestApi.WasCanceled = false;
		}

		/// <summary>
		/// Detaches itself while rewriting the text so its own change does not re-enter. A leading
		/// zero followed by another digit is dropped, so "07" becomes "7". Other text, such as
		/// "0.5" or "00", is passed through MakeNumericString.
		/// </summary>
		private void WeightChanged(object sender, TextChangedEventArgs e) {
			if(e.OldTextValue == e.NewTextValue) {
				return;
			}
			if(e.NewTextValue?.Length < 2) {
				return;
			}
			var weightEdit = sender as Entry;
			weightEdit.TextChanged -= WeightChanged;
			if (e.NewTextValue[0] == '0' && e.NewTextValue[1]!='0' && e.NewTextValue[1] != '.' && e.NewTextValue[1] != ',') {
				weightEdit.Text = e.NewTextValue.Substring(1, e.NewTextValue.Length - 1);
			} else {
				weightEdit.Text = Helpers.Utilities.MakeNumericString(weightEdit.Text);
			}
			weightEdit.TextChanged += WeightChanged;
		}

		/// <summary>
		/// Checked only when the entry loses focus; offending symbols are stripped and a long toast
		/// explains why.
		/// </summary>
		private void SubjectNameUnfocused(object sender, FocusEventArgs e) {
			var entry = sender as Entry;
			if(Helpers.Utilities.NameHasForbiddenSymbols(entry.Text)) {
				entry.Text = Helpers.Utilities.CleanForbiddenSymbols(entry.Text);
				DependencyService.Get<IMainActivity>().MakeLongToast(Helpers.Utilities.MessageAboutForbiddenSymbols);
			}
		}
		
		/// <summary>
		/// Any sender other than the Ask or Obm button selects Stream, and the choice is written
		/// straight to the settings.
		/// </summary>
		void ModeButtonClick(object sender, EventArgs e) {
			var modeAsk = sender == ModeAskButton;
			var modeObm = sender == ModeObmButton;
			var modeStream = sender == ModeStreamButton;

			ModeAskButton.Style = modeAsk ? downStyle : upStyle;
			ModeObmButton.Style = modeObm ? downStyle : upStyle;
			ModeStreamButton.Style = modeStream ? downStyle : upStyle;

			var globals = (GlobalSettings)LibGlobalSettings.Settings;
			if (modeAsk) {
				globals.DefaulMeasurementMode = DefaulMeasurementMode.Ask;
			} else if (modeObm) {
				globals.DefaulMeasurementMode = DefaulMeasurementMode.Obm;
			} else {
				globals.DefaulMeasurementMode = DefaulMeasurementMode.Stream;
			}
		}

		/// <summary>
		/// Toggles a collapsible section and sets its header marker: a hidden ownCloud section
		/// becomes visible with the header "-  ownCloud", and hiding it again shows "+  ownCloud".
		/// </summary>
		void TapGestureRecognizerTapped(StackLayout layout, Label headerLabel, string caption) {
			layout.IsVisible = !layout.IsVisible;
			var marker = layout.IsVisible ? "-" : "+";
			headerLabel.Text = marker + "  " + caption;
		}

		void NovelServerTapGestureRecognizerTapped(object sender, EventArgs e) {
			TapGestureRecognizerTapped(NovelServerStackLayout, NovelServerHeaderLabel, "loadsol server");
		}

		void OwnCloudTapGestureRecognizerTapped(object sender, EventArgs e) {
			TapGestureRecognizerTapped(OwnCloudStackLayout, OwnCloudHeaderLabel, "ownCloud");
		}

		void AutoUploadTapGestureRecognizerTapped (object sender, EventArgs e) {
			TapGestureRecognizerTapped(AutoUploadStackLayout, AutoUploadHeaderLabel, "Auto upload");
		}
	}
}
