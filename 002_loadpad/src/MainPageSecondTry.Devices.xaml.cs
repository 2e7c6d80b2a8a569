/*
 * Handles the BLE device side of the main page: autoconnecting stored devices, keeping
 * `ConnectedDevices` and `PdoDataset.PD` device descriptions in step with the plot and file lists,
 * and gating measurement on Bluetooth and geolocation. Opening the devices page and closing it
 * feed into `DevicesPageDevicesWindowGone`, which resets the plot and may switch into OBM
 * measurement. `SetupDeviceDescriptions` is the main path: it rebuilds the connected list, fills
 * descriptions by index, then runs the common setup and redraws the legend. Trackball moves map a
 * data index to clock time or force labels and can drive video position.
 */
using CommonLib;
using CommonLib.Classes;
using Syncfusion.SfBusyIndicator.XForms;
using loadpad.Helpers;
using loadpad.Interfaces;
using loadpad.Plot;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Rg.Plugins.Popup.Extensions;
using System.Threading.Tasks;
using Xamarin.Auth;
using Xamarin.Forms;
using Xamarin.Essentials;
using Xamarin.Forms.Xaml;
using XFormsColor = Xamarin.Forms.Color;
using loadpad.Classes;
using CommonLib.Interfaces;
using loadpad.Popup;
using System.Net.Sockets;
using ByteSizeLib;
using Newtonsoft.Json;

namespace loadpad
{
	public partial class MainPageSecondTry : ContentPage, ICallback, IMainPage
	{
		/// <summary>
		/// Connects every stored device that is not already connected, using callback-driven
		/// (non-manual) connections. A second click is ignored while the busy indicator is on. The
		/// busy indicator is not cleared here; only `SetVisibilityForAutoconnect(false)` turns it
		/// off. An exception stops the loop for the remaining devices.
		/// </summary>
		private async void AutoconnectDevicesClick(object sender, EventArgs e)
		{
			if (BusyIndicator.IsBusy)
				return;
			if (devicesToConnect.Count == 0)
				return;
			BusyIndicator.IsBusy = true;
			try
			{
				foreach (IBleDevice device in devicesToConnect)
				{
					var idev = Devices.FindByAddress(device.Address);
					if (!idev.IsConnected)
					{
						idev.NeedReconnect = false;
						idev.RegisterCallback(this);
						idev.Connect(isManualConnection: false);
						// Connection attempts are staggered by 100 ms each, so five devices take
						// at least half a second.
						await Task.Delay(100);
					}
				}
			}
			catch (Exception ex)
			{
				Utilities.TrackError(ex);
			}
		}

		private bool IsAutoconnecting
		{
			get { return _isAutoconnecting; }
			// Every assignment, even of the same value, reapplies the autoconnect layout state on
			// the main thread.
			set
			{
				_isAutoconnecting = value;
				SetVisibilityForAutoconnect(_isAutoconnecting);
			}
		}

		/// <summary>
		/// Showing the autoconnect layout hides the plot, disables the toolbar buttons and marks
		/// the app modal. Hiding it reverses all of these and also stops the busy indicator that
		/// `AutoconnectDevicesClick` started.
		/// </summary>
		private void SetVisibilityForAutoconnect(bool visible)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                AutoconnectLayout.IsVisible = visible;
                if (!visible)
                    BusyIndicator.IsBusy = false;
                plotV.IsVisible = !visible;
                SettingsButton.IsEnabled = !visible;
                SensorsButton.IsEnabled = !visible;
                FilesButton.IsEnabled = !visible;
                App.IsModal = visible;
            });
        }

        /// <summary>
        /// Persists the current `ConnectedDevices` order through the app-specific settings type.
        /// The cast fails if `LibGlobalSettings.Settings` holds another type.
        /// </summary>
        public void SaveStoredDevices()
		{
			((GlobalSettings)LibGlobalSettings.Settings).SaveStoredDevices(ConnectedDevices);
		}

		/// <summary>
		/// Walks nested layouts recursively and attaches press and release handlers to each button
		/// found. Calling it twice on the same layout subscribes each button twice.
		/// </summary>
		private void ProceedButtonsInLayout(Layout layout)
		{
			foreach (var element in layout.Children)
			{
				if (element is Button button)
				{
					button.Pressed += ButtonPressed;
					button.Released += ButtonReleased;
				}
				else if (element is Layout newLayout)
				{
					ProceedButtonsInLayout(newLayout);
				}
			}
		}

		/// <summary>
		/// Only `Text` changes matter here. The "Back" caption keeps the button usable, while
		/// "Zero" is enabled only when `AreDevicesReady()` reports true.
		/// </summary>
		private void ZeroButtonPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName != nameof(Button.Text))
				return;
			var button = (Button)sender;
			if (button.Text == "Back")
				button.IsEnabled = true;
			else
				button.IsEnabled = AreDevicesReady();
		}

		/// <summary>
		/// Seeks the video to the sensor time of the given frame, taken from the first data list in
		/// the dictionary. For example, a `CurrentTimeTS` of 2.5 s sets the position to 2500 ms. An
		/// index past that list's end is ignored.
		/// </summary>
		public void Time2video (int index)
		{
			CommonLib.Interfaces.IDataList insoleDataList = FileListClass.FLC.InsoleDataDictionary.Values.First();
			if (index >= insoleDataList.Count)
				return;
			TimeSpan currentSensorTimespan = insoleDataList[index].CurrentTimeTS;
			double difference2apply = currentSensorTimespan.TotalMilliseconds;
			IMainActivity mainActivity = DependencyService.Get<IMainActivity>();
			mainActivity.VideoPosition = difference2apply;
            mainActivity.ForcePosition();
		}

		public void OnPosTrackballChange(int index, int trackballNumber)
		{
			if (!FileListClass.FLC.InRange(index))
				return;
            if (App.Video) Time2video (index);
			// File data, or any trackball other than the first, shows wall-clock time. Live
			// measurement on the first trackball shows force values instead.
			if (_lastOperation == CommonLib.Classes.Mathematics.CalculationType.FromFile || trackballNumber != 1)
			{
				var measurementTime = FileListClass.FLC.GetLongerDataList()[index].CurrentTimeTS;
				// Without a recorded start time, the offset is added to `_baseFileTime`. Otherwise
				// it is added to the start's time of day, so a 10:00:00 start with a 5 s offset
				// shows 10:00:05.
				if (FileListClass.FLC.Header.StartMeasurementTime == DateTime.MinValue)
					measurementTime += _baseFileTime;
				else
					measurementTime = measurementTime + FileListClass.FLC.Header.StartMeasurementTime.TimeOfDay;
				_realTimeLabel.Text = Utilities.FormatTime(measurementTime);
				// The cut point is a `DateTime` on the minimal date carrying only that time of
				// day.
				if (CutOption && trackballNumber == 1)
					CutTime = new DateTime() + measurementTime;
			}
			else
			{
				UpdateForceLabels(index);
			}
		}

		/// <summary>
		/// Copies settings and, when measuring, per-device properties into `PdoDataset.PD`, then
		/// reinitialises `FileListClass.FLC` from it in every case. In measure mode,
		/// `DeviceDescriptions[ctr]` is paired with `ConnectedDevices[ctr]`, so both must share the
		/// same order and length.
		/// </summary>
		private void SetupCommonDeviceDescriptions()
		{
			switch (LastOperation)
			{
				case CommonLib.Classes.Mathematics.CalculationType.FromFile:
					// When a file carried no descriptions, only the pressure flag is taken from
					// settings and the limits are left as they were.
					if (PdoDataset.PD.DeviceDescriptions == null)
						PdoDataset.PD.PressureInsteadOfForces = LibGlobalSettings.Settings.PressureInsteadOfForces;
					else
						SetLimits();

					PdoDataset.PD.Threshold = LibGlobalSettings.Settings.LowerThresholdFile;
					break;
				case CommonLib.Classes.Mathematics.CalculationType.FromMeasure:
					{
						PdoDataset.PD.BodyWeight = LibGlobalSettings.Settings.BodyWeightInNewtons;
						PdoDataset.PD.Threshold = LibGlobalSettings.Settings.LowerThresholdMeasure;
						PdoDataset.PD.PressureInsteadOfForces = LibGlobalSettings.Settings.PressureInsteadOfForces;
						// Pressure mode is active only when `CheckArea()` succeeds and the user
						// asked for pressure instead of forces.
						LibGlobalSettings.Settings.IsPressurePresent = CheckArea() && LibGlobalSettings.Settings.PressureInsteadOfForces;
						SetLimits();
						if (PdoDataset.PD.DevicesCount > 0)
						{
							for (int ctr = 0; ctr < ConnectedDevices.Count; ++ctr)
							{
								PdoDataset.PD.DeviceDescriptions[ctr].DeviceName = "";
								IBleDevice d = ConnectedDevices[ctr];
								PdoDataset.PD.DeviceDescriptions[ctr].DeviceName = d.DeviceName;
								PdoDataset.PD.PdoDeviceDescriptions[ctr].TotalColor = d.TotalColor;
								PdoDataset.PD.DeviceDescriptions[ctr].SensorCount = d.SensorCount;
								PdoDataset.PD.DeviceDescriptions[ctr].TimePerFrame = d.StoredScanPeriod;
								PdoDataset.PD.DeviceDescriptions[ctr].MultiSensorLayout = d.MultiSensorLayout;
								PdoDataset.PD.DeviceDescriptions[ctr].LeftRight = d.LeftRight;
								PdoDataset.PD.DeviceDescriptions[ctr].SensorType = d.SensorType;
								for (int ctrZones = 0; ctrZones < d.Zones.Length; ++ctrZones)
									PdoDataset.PD.DeviceDescriptions[ctr].Zones[ctrZones] = d.Zones[ctrZones];
							}
						}
						else if (ConnectedDevices.Count > 0)
						{
							// Connected devices without descriptions are reported but not
							// described, leaving the descriptions unfilled.
							Utilities.TrackError(new InvalidOperationException($"PdoDataset.PD.DevicesCount = 0, ConnectedDevices.Count = {ConnectedDevices.Count}"));
						}
					}
					break;
			}

			FileListClass.FLC.Init(PdoDataset.PD, LibGlobalSettings.Settings);

			// Limits change only when force lines are shown. In pressure mode the area comes from
			// the first device alone, scaled by 1000 and truncated. For example, a `TotalArea` of
			// 0.0125 gives 12, so the upper limit becomes `UpperPressureLimit * 12`. With no
			// descriptions the area is 0, and both pressure limits become 0.
			void SetLimits()
			{
                var settings = LibGlobalSettings.Settings;
				if (settings.ShowForceLines)
				{
					int totalArea = 0;
					if (PdoDataset.PD != null && PdoDataset.PD.DeviceDescriptions != null && PdoDataset.PD.DeviceDescriptions.Length > 0)
						totalArea = (int)(PdoDataset.PD.DeviceDescriptions[0].TotalArea * 1000);
					PdoDataset.PD.UpperLimit = settings.IsPressurePresent ? settings.UpperPressureLimit * totalArea : settings.UpperLimit;
					PdoDataset.PD.LowerLimit = settings.IsPressurePresent ? settings.LowerPressureLimit * totalArea : settings.LowerLimit;
				}
			}
		}

		/// <summary>
		/// Rebuilds plot series and data lists for the current mode, then runs the common setup and
		/// the legend redraw. `clearData` decides whether existing series and file data are dropped
		/// before a measurement rebuild.
		/// </summary>
		private void SetupDeviceDescriptions(bool clearData = true)
		{
			switch (LastOperation)
			{
				// File mode only recreates plot series for descriptions that have a name.
				case CommonLib.Classes.Mathematics.CalculationType.FromFile:
					if (PdoDataset.PD.DeviceDescriptions != null)
					{
						plotV.ClearPlotSeries();
						foreach (IDeviceDescription d in PdoDataset.PD.DeviceDescriptions)
						{
							if (!string.IsNullOrEmpty(d.DeviceName))
								plotV.Init(d.DeviceName, d.SensorCount);
						}
					}
					break;
				case CommonLib.Classes.Mathematics.CalculationType.FromMeasure:
					UpdateConnectedDevices();
					if (PdoDataset.PD.DeviceDescriptions != null)
					{
						var iNames = PdoDataset.PD.DeviceDescriptions.Select(d => d.DeviceName);
						var cNames = ConnectedDevices.Select(d => d.DeviceName);
						// `SequenceEqual` is order-sensitive. An unchanged set of names in the
						// same order skips the rebuild, but still falls through to the common
						// setup and the legend. A reordering alone forces a full rebuild.
						if (iNames != null && cNames != null && cNames.SequenceEqual(iNames))
							break;
					}
					if (clearData)
					{
						plotV.ClearPlotSeries();
						FileListClass.FLC.CleanAll();
					}
					// This is set before the loop indexes `DeviceDescriptions` by connected-device
					// position.
					PdoDataset.PD.DevicesCount = ConnectedDevices.Count;
					for (int ctr = 0; ctr < ConnectedDevices.Count; ++ctr)
					{
						IBleDevice device = ConnectedDevices[ctr];
						var name = device.DeviceName;
						if (device.Ready)
						{
							PdoDataset.PD.DeviceDescriptions[ctr].DeviceName = name;
							if (!FileListClass.FLC.InsoleDataDictionary.ContainsKey(name))
								FileListClass.FLC.AddDataList(PdoDataset.PD.DeviceDescriptions[ctr]);
							plotV.Init(name, device.SensorCount);
							// Called for its side effect of getting or creating the per-device
							// producer; the result is not used.
							MeasurementDataProducer.GetDeviceProducer(name);
						}
						else
						{
							Utilities.TrackError(new InvalidOperationException("Device " + name + " is not ready, removing"));
							// A device that is not ready is removed from the descriptions, by its
							// slot, and from the connected list, so that the devices that follow
							// keep one index in both, here and in the common setup.
							PdoDataset.PD.DeviceDescriptions = PdoDataset.PD.DeviceDescriptions.Where((e, i) => i != ctr).ToArray();
							ConnectedDevices.RemoveAt(ctr--);
						}
					}
					break;
			}
			SetupCommonDeviceDescriptions();
			DrawLegend();
		}

		/// <summary>
		/// The cut button appears only for a started file session. "Back" replaces "Zero" once a
		/// non-measurement session has started. Start stays visible in measure mode, or before
		/// anything has started.
		/// </summary>
		private void SetupInterface()
		{
			CutButton.IsVisible = Started && LastOperation == CommonLib.Classes.Mathematics.CalculationType.FromFile;
			ZeroButton.Text = Started && LastOperation != CommonLib.Classes.Mathematics.CalculationType.FromMeasure ? "Back" : "Zero";
			StartButton.IsVisible = !Started || LastOperation == CommonLib.Classes.Mathematics.CalculationType.FromMeasure;
		}

		/// <summary>
		/// Returns whether Bluetooth can be used. Without an adapter it returns false and never
		/// prompts. The enable prompt is offered only until the user has been warned. If the user
		/// agrees, the result of the platform's `EnableBluetooth` call becomes the stored state.
		/// </summary>
		private async Task<bool> CheckBluetooth()
		{
			_isBluetoothExists = _manager?.IsInstalled ?? false;
			if (App.IsIOS && !_isBluetoothExists)
			{
				await Task.Delay(300); // Sometimes during start it returns false (why?).
				_isBluetoothExists = _manager?.IsInstalled ?? false;
			}
			if (_isBluetoothExists)
			{
				_isBluetoothEnabled = _manager?.IsEnabled ?? false;
				if (!_isBluetoothEnabled && !_isBluetoothWarned)
				{
					_isBluetoothEnabled = await Popup.TwoButtonsDialog.Show("Enable Bluetooth?\nIf Bluetooth is disabled, measurement functions will be disabled too.", Consts.ProgramCaption, "Yes", "No");
					if (_isBluetoothEnabled)
						_isBluetoothEnabled = DependencyService.Get<IBleManager>().EnableBluetooth();
				}
			}
			else
				_isBluetoothEnabled = false;
			return _isBluetoothEnabled;
		}

		/// <summary>
		/// Shows the disabled-Bluetooth alert at most once, while `_isBluetoothWarned` stays set.
		/// It returns true in every case.
		/// </summary>
		private async Task<bool> WarnAboutBluetooth()
		{
			if (!_isBluetoothEnabled && !_isBluetoothWarned)
			{
				_isBluetoothWarned = true;
				await DisplayAlert(Consts.ProgramCaption, "Bluetooth is disabled.\nMeasurement functions will be disabled.", "Ok");
			}
			return true;
		}

		/// <summary>
		/// The value returned after the user agrees is the dialog answer, not confirmed GPS state.
		/// A later one-shot "GpsEnabled" message overwrites `_isGeolocationEnabled` with the
		/// platform's result.
		/// </summary>
		private async Task<bool> CheckGeolocation()
		{
			_isGeolocationExists = Plugin.Geolocator.CrossGeolocator.IsSupported && Plugin.Geolocator.CrossGeolocator.Current.IsGeolocationAvailable;
			if (_isGeolocationExists)
			{
				_isGeolocationEnabled = Plugin.Geolocator.CrossGeolocator.Current.IsGeolocationEnabled;
				if (!_isGeolocationEnabled && !_isGeolocationWarned)
				{
					_isGeolocationEnabled = await Popup.TwoButtonsDialog.Show("Enable geolocation?\nIf geolocation is disabled, measurement functions will be disabled too.", Consts.ProgramCaption, "Yes", "No");
					if (_isGeolocationEnabled)
					{
						DependencyService.Get<IMainActivity>().EnableGps();
						MessagingCenter.Subscribe<IMainActivity, bool>(this, "GpsEnabled", (obj, val) =>
						{
							MessagingCenter.Unsubscribe<IMainActivity, bool>(this, "GpsEnabled");
							_isGeolocationEnabled = val;
						});
					}
				}
			}
			else
				_isGeolocationEnabled = false;
			return _isGeolocationEnabled;
		}

		/// <summary>
		/// Returns false only when geolocation is unsupported or unavailable. In that case the flag
		/// is forced on, so the sensors button is not hidden for that reason. The alert is shown at
		/// most once.
		/// </summary>
		private async Task<bool> WarnAboutGeolocation()
		{
			_isGeolocationExists = Plugin.Geolocator.CrossGeolocator.IsSupported && Plugin.Geolocator.CrossGeolocator.Current.IsGeolocationAvailable;
			if (!_isGeolocationExists)
			{
				_isGeolocationEnabled = true; // No warning for emulator
				return false;
			}
			_isGeolocationEnabled = Plugin.Geolocator.CrossGeolocator.Current.IsGeolocationEnabled;
			if (!_isGeolocationEnabled && !_isGeolocationWarned)
			{
				_isGeolocationWarned = true;
				await DisplayAlert(Consts.ProgramCaption, "Geolocation is disabled.\nMeasurement functions will be disabled.", "Ok");
			}
			return true;
		}

		private void SetMainToolbarCaptions()
		{
			SubjectName.Text = $"Subject: {LibGlobalSettings.Settings.SubjectName}";
			CaptionTextView.Text = App.Pad ? "loadpad" : Consts.ProgramCaption;
			// The sensors button needs both Bluetooth and geolocation enabled, and is hidden in
			// patient mode.
			SensorsButton.IsVisible =
				_isBluetoothEnabled &&
				_isGeolocationEnabled &&
				!LibGlobalSettings.Settings.PatientMode;
		}

		/// <summary>
		/// Returns true without asking when biofeedback is off, when working from a file, or when
		/// no devices are present. Otherwise it waits for a selection and returns whether the popup
		/// allowed one.
		/// </summary>
		private async Task<bool> SelectSensorForBioFeedback()
		{
			bool useFeedback = false;
			if (!LibGlobalSettings.Settings.Biofeedback ||
				_lastOperation == CommonLib.Classes.Mathematics.CalculationType.FromFile ||
				PdoDataset.PD.DevicesCount == 0)
				return true;
			if (PdoDataset.PD.PdoDeviceDescriptions == null)
				SetupDeviceDescriptions(true);
			if (PdoDataset.PD.PdoDeviceDescriptions == null)
				return true;
			// The subscription is registered before the popup opens, so the selection message
			// cannot be missed. It then removes itself after the first message.
			MessagingCenter.Subscribe<SensorSelection, (string, int)>(this, "sensorIsSelected", (sender, msg) =>
			{
				MessagingCenter.Unsubscribe<SensorSelection, (string, int)>(this, "sensorIsSelected");
				_sensorForBiofeedback = msg;
				useFeedback = true;
			});
			SetupDeviceDescriptions(true);
			// Открытие и ожидание выбора датчика.
			var sensorSelectionPage = new SensorSelection(PdoDataset.PD.PdoDeviceDescriptions);
			await Navigation.PushPopupAsync(sensorSelectionPage, animate: false);
			// Polls every 500 ms and ends only once a selection message has arrived.
			while (!useFeedback)
				await Task.Delay(500);
			return sensorSelectionPage.CanSelect;
		}

		/// <summary>
		/// Rebuilds `ConnectedDevices` from the currently connected devices, sorted by side or by
		/// name. `OrderBy` keeps ties in their original order. Every listed device is marked
		/// selected.
		/// </summary>
		private void UpdateConnectedDevices()
		{
			ConnectedDevices.Clear();
			IEnumerable<IBleDevice> devicesToCheck = Devices.GetConnected();
			if (LibGlobalSettings.Settings.LeftRightOrder)
				devicesToCheck = devicesToCheck.OrderBy(device => device.LeftRight);
			else
				devicesToCheck = devicesToCheck.OrderBy(device => device.DeviceName);
			foreach (IBleDevice device in devicesToCheck)
			{
				if (!device.IsSelected)
					device.IsSelected = true;
				ConnectedDevices.Add(device);
			}
		}

		/// <summary>
		/// Checks v4 firmware devices for OBM mode. If any are found, they alone replace the
		/// connected list and OBM measurement starts, unless an OBM session was opened meanwhile (its
		/// start command answers as a recording insole does). The short delay gives the devices time
		/// after the devices page closes.
		/// </summary>
		private async Task CheckDevicesForObm()
		{
			await Task.Delay(100);
			List<IBleDevice> devicesInObmMode = new List<IBleDevice>();
			// Iterates a snapshot, so `ConnectedDevices` can change during the awaited checks
			// without breaking enumeration. Only v4 devices are queried, one at a time.
			foreach (IBleDevice device in ConnectedDevices.ToList())
			{
				if (device.FirmwareVersion == FirmwareVersions.v4)
					if (await device.CheckForObmMode())
						devicesInObmMode.Add(device);
			}
			if (devicesInObmMode.Any() && !InOBM)
			{
				App.Logger.WriteDebugLog(new LogBuilder().Init($"Found sensors in OBM:", nameof(CheckDevicesForObm)));
				ConnectedDevices.Clear();
				foreach (var device in devicesInObmMode)
				{
					ConnectedDevices.Add(device);
					App.Logger.WriteDebugLog(new LogBuilder().Init($"", nameof(CheckDevicesForObm)).AddDevice(device));
				}
				App.Logger.WriteDebugLog(new LogBuilder().Init($"Going to OBM...", nameof(CheckDevicesForObm)));
				await StartObmMeasurement(true);
			}
		}

		/// <summary>
		/// On iOS, permissions are checked before the autoconnect and measurement guard, so the
		/// check runs even when the page is not opened. Bipedal calibration is wired as a one-shot
		/// message from the devices page.
		/// </summary>
		private async void ShowDevicesPage(object sender, EventArgs e)
		{
			if (App.IsIOS)
			{
				await CheckAndWarnPermissions();
			}
			if (IsAutoconnecting || IsMeasurementStarted)
				return;
			MessagingCenter.Subscribe<object>(this, "StartBipedalCalibration", (obj) =>
			{
				MessagingCenter.Unsubscribe<object>(this, "StartBipedalCalibration");
				DoBipedalCalibration(0);
			});
			var devicesPage = new DevicesPage(Devices);
			devicesPage.DevicesWindowGone += DevicesPageDevicesWindowGone;
			await Navigation.PushAsync(devicesPage, false);
		}

		/// <summary>
		/// Any closing of the devices page saves the devices, stops background recalculation and
		/// switches to measure mode. Plot and label resets and the OBM check happen only when the
		/// device list changed.
		/// </summary>
		private async void DevicesPageDevicesWindowGone(object sender, DevicesWindowEventArgs e)
		{
			SaveStoredDevices();
			CancelTaskCalc();
			LastOperation = CommonLib.Classes.Mathematics.CalculationType.FromMeasure;
			if (e.ListChanged)
			{
				HideTrackBall();
				_sensorForBiofeedback = SensorNotSelected;
				ClearPlot();
				plotV.PreStartPlotOptions();
				ClearLabels();
				plotV.UpdatePlotSettings(ConnectedDevices, false, LibGlobalSettings.Settings.UseMaxForceFromFile);
				SetSaveButtonsEnabled(false);
				await CheckDevicesForObm();
			}
		}

		/// <summary>
		/// `TrackballAdded` keeps the native removal from running when no trackballs exist.
		/// </summary>
		private void HideTrackBall()
		{
			if (TrackballAdded)
			{
				DependencyService.Get<IXFormToNativeValueChartTranslator>().RemoveChartTrackBalls();
				TrackballAdded = false;
			}
		}

		/// <summary>
		/// The token is cancelled only while the background task's status is `Running`.
		/// </summary>
		private void CancelTaskCalc()
		{
			if (_taskRecalculateInBackground != null && _taskRecalculateInBackground.Status == TaskStatus.Running)
				_taskToken.Cancel();
		}
	}
}
