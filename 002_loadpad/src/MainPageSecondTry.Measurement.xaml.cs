/*
 * Starts, supervises and stops a sensor measurement on the main page, and loads a saved
 * measurement file into the same plot. StartMeasurement checks the devices and the battery first.
 * When every device runs v4 firmware, it can run a three-second test stream and then hand over to
 * the onboard-memory (OBM) window; otherwise it prepares the plot and the data store and starts
 * streaming. Both paths then rely on DoMeasurementTimer, a 100 ms tick that checks each stop
 * condition in turn, drives biofeedback and refreshes the plot. The tick shares
 * IsMeasurementStarted, FLC, ConnectedDevices and the global settings with the rest of the page.
 * OpenFile reuses the same plot and FLC store and recalculates the file data in the background.
 */
using loadpad.FilesPagesHelpers;
using loadpad.Interfaces;
using loadpad.Popup;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Settings.Abstractions;
using CommonLib;
using CommonLib.Classes;
using CommonLib.Interfaces;
using Syncfusion.SfChart.XForms;
using Syncfusion.SfPopupLayout.XForms;
using LargeList;
using loadpad.Classes;
using loadpad.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static loadpad.Helpers.FileListClass;
using static loadpad.Helpers.GlobalSettings;
using static loadpad.Helpers.MeasurementDataProducer;
using CommonLib.Classes.Files;
using Page = Xamarin.Forms.Page;
using Mathematics = CommonLib.Classes.Mathematics;

// ReSharper disable PossiblyMistakenUseOfChar

namespace loadpad
{
	public partial class MainPageSecondTry : ContentPage, ICallback, IMainPage
	{
		private async void StartMeasurement()
		{
			// AreDevicesReady only checks that at least one device is connected, not that any
			// device is Ready.
			if (!AreDevicesReady())
			{
				DependencyService.Get<IMainActivity>().MakeLongToast("Device is not ready");
				return;
			}

			// With 2% charge or less and an unknown battery status, the start is refused with a
			// toast.
			if (_battery.RemainingChargePercent <= 2 && _battery.Status == BatteryStatus.Unknown)
			{
				DependencyService.Get<IMainActivity>().MakeLongToast("Low power");
				return;
			}

			if (IsLowBattery)
			{
				MakeLowBatteryAlert();
				return;
			}

			// The configured time is in seconds; the timer compares it with the elapsed time on
			// every tick.
			_maxMeasurementTime = TimeSpan.FromSeconds(LibGlobalSettings.Settings.MeasurementTime);
			dataTooHighWasMessaged = false;

			var firstDevice = ConnectedDevices.FirstOrDefault();
			if (firstDevice == null)
			{
				LastOperation = Mathematics.CalculationType.FromMeasure;
				return;
			}

			// Every device must report the same stored scan period, or the run is refused.
			if (ConnectedDevices.Any(device => device.StoredScanPeriod != firstDevice.StoredScanPeriod))
			{
				await DisplayAlert("Measurement will not be started", "Sensors have different time per frame!", "OK");
				return;
			}

			if (ConnectedDevices.Count == 2)
			{
				var secondDevice = ConnectedDevices.Skip(1).First();
				// Two devices set to the same side are refused, unless that side is None.
				if (firstDevice != null && secondDevice != null)
					if (firstDevice.LeftRight == secondDevice.LeftRight && firstDevice.LeftRight != LeftRightEnum.None)
					{
						await DisplayAlert("Measurement will not be started", "Sensors have one side!", "OK");
						return;
					}
			}

			if (ConnectedDevices.All(device => device.FirmwareVersion == FirmwareVersions.v4))
			{
				var useStream = false;
				// Ask shows a two-button dialog whose boolean result decides between streaming and
				// OBM; the other two modes fix the choice without asking.
				switch (((GlobalSettings)LibGlobalSettings.Settings).DefaulMeasurementMode)
				{
					case DefaulMeasurementMode.Ask:
						useStream = await TwoButtonsDialog.Show("Do you want to use the onboard memory " + Environment.NewLine + "or continue with streaming the data to your smartphone?", "", "Start stream", "Start OBM");
						break;
					case DefaulMeasurementMode.Obm:
						useStream = false;
						break;
					case DefaulMeasurementMode.Stream:
						useStream = true;
						break;
				}

				if (!useStream)
				{
					// OBM mode accepts at most four devices.
					if (ConnectedDevices.Count > 4)
					{
						await DisplayAlert("Measurement will not be started", "Only up to 4 sensors could be used in OBM mode.", "OK");
						return;
					}

					// These counters are reset so that the test stream before OBM starts from a
					// clean state; isCorruptedData later decides whether the OBM run may begin.
					silentDataCount = 0;
					isCorruptedData = false;

					// TestBeforeOBM makes TestMeasurementTime hand over to StartObmMeasurement
					// after three seconds of test data.
					ForceReceiveType = ForceReceiveTypes.TestBeforeOBM;
					foreach (var device in ConnectedDevices)
						if (device.Ready)
						{
							device.RegisterCallback(this);
							device.SendStartMeasurementCommand();
						}

					IsMeasurementStarted = true;

					// The loader stays visible until StartObmMeasurement hides it.
					await LoadIndicator.Show(this, "Checking, please wait...");

					DoMeasurementTimer();
					return;
				}
			}

			// A SensorNo of -1 means no biofeedback sensor is chosen yet, and the user must pick
			// one before a stream run; returning false from the picker cancels the start.
			if (_sensorForBiofeedback.SensorNo == -1)
				if (!await SelectSensorForBioFeedback())
					return;
			if (LibGlobalSettings.Settings.PressureInsteadOfForces)
			{
				var show_force = false;
				// Only the first non-sync device with unfilled areas triggers the dialog. Choosing
				// the button that returns true abandons the start so the user can fill the areas;
				// the other button falls back to force.
				foreach (var device in ConnectedDevices)
					if (!device.IsSyncDevice)
						if (!device.AreAllAreasFilled())
						{
							if (await TwoButtonsDialog.Show($"Please fill sensor area in the Configure window for {device.DeviceName}.{Environment.NewLine}Otherwise force will be measured.", "Area is empty", "Fill area", "Show force"))
								return;
							show_force = true;
							break;
						}

				if (show_force)
				{
					// Falling back to force turns the pressure flag off and toggles every device
					// curve back on.
					LibGlobalSettings.Settings.IsPressurePresent = false;
					foreach (var device in PdoDataset.PD.DeviceDescriptions)
						device.IsToggled = true;
				}

				// In pressure mode, a device with insole data keeps its curve toggled only when
				// its description has exactly one sensor.
				foreach (var description in PdoDataset.PD.DeviceDescriptions)
					if (LibGlobalSettings.Settings.IsPressurePresent && FileListClass.FLC.InsoleDataDictionary.ContainsKey(description.DeviceName))
						if (FileListClass.FLC.InsoleDataDictionary[description.DeviceName].Description.SensorCount != 1)
							description.IsToggled = false;
				plotV.PlotChangeUnits();
			}

			foreach (var device in ConnectedDevices)
			{
				device.StreamType = StreamTypes.Stream;
			}

			BarButton.IsEnabled = false;

			TrackballOptionsButton.IsEnabled = false;
			CutOption = false;
			plotV.DisableCut();

			CancelTaskCalc();

			// The previous values and acceleration samples are dropped before FLC.Init sets the
			// store up for the new run.
			FLC.CleanValues();

			FLC.AccValues.Clear();

			await plotV.ClearPlot();
			plotV.PreStartPlotOptions();
			plotV.HideTb();
			plotV.HideTb2();

			// Pressure is shown only when the sensor areas pass CheckArea and the settings ask for
			// pressure instead of force.
			LibGlobalSettings.Settings.IsPressurePresent = CheckArea() && LibGlobalSettings.Settings.PressureInsteadOfForces;

			_wasMessaged1st = false;
			_wasMessaged2nd = false;

			FLC.Init(PdoDataset.PD, LibGlobalSettings.Settings);

			foreach (var kvp in FLC.InsoleDataDictionary)
				kvp.Value.Capacity = LibGlobalSettings.Settings.MeasurementTime * 100;

			ClearLabels();
			Clear();

			DependencyService.Get<IMainActivity>().InitBluetoothData(ConnectedDevices);

			if (App.IsAndroid)
				MessagingCenter.Subscribe<object>(this, "ServiceIsReady", service =>
				{
					MessagingCenter.Unsubscribe<object>(this, "ServiceIsReady");
					if (service == null)
						return;
					foreach (var device in ConnectedDevices)
					{
						if (device.Ready)
						{
							device.SendStartMeasurementCommand();
						}
					}
				});
			DependencyService.Get<IMainActivity>().StartMeasurement();

			if (LibGlobalSettings.Settings.EnabledWebChart)
				SetupWebChart();

			plotV.SetDeviceDescriptionToAndroid();

			// The timer below reads this flag; clearing it elsewhere is how a stop button press
			// reaches the tick.
			IsMeasurementStarted = true;

			DoMeasurementTimer();

			_loadedFileHeader.TranslateBLEDevice(PdoDataset.PD);

			plotV.SetSeriesAnimDuration(true);
			plotV.UpdatePlotColors(PdoDataset.PD.PdoDeviceDescriptions);
			plotV.UpdatePlotSettings(ConnectedDevices, false, false);

			ClearPlot();

			plotV.Stopped = false;

			PaintPlot();

			SetStartButtonText("Stop");

			// The bar button is switched off at the start and switched back on one second later.
			Device.StartTimer(TimeSpan.FromSeconds(1), () =>
			{
				BarButton.IsEnabled = true;
				return false; // runs only once
			});

			HideTrackBall();

			// While the run lasts, the battery level of each ready device is read every five
			// minutes; returning the flag ends this timer once the measurement stops.
			Device.StartTimer(TimeSpan.FromMinutes(5), () =>
			{
				if (IsMeasurementStarted)
					foreach (var device in ConnectedDevices)
						if (device.Ready)
							device.ReadBatteryLevel();

				return IsMeasurementStarted;
			});

			_saveAsciiEnabled = true;

			// The backup header is built 400 ms after the start, on the main thread, after
			// yielding once.
			await Task.Delay(400);
			Device.BeginInvokeOnMainThread(async () =>
			{
				await Task.Yield();
				CreateBackupHeader();
			});
		}

		private static void SetupWebChart()
		{
			// A single random number is drawn per call and sent with every web chart message, for
			// every device of this run.
			var rand = new Random();
			var number = rand.Next();

			foreach (var device in ConnectedDevices)
			{
				// Slot 0 holds the total colour and slots 1 to SensorCount hold the zone colours;
				// for example, 4 sensors give a 5-entry array.
				var colorHex = new string[device.SensorCount + 1];


				colorHex[0] = Utilities.GetHexColor(device.TotalColor);

				for (var i = 0; i < device.SensorCount; i++)
					colorHex[i + 1] = Utilities.GetHexColor(device.PdoZones[i].ZoneColor);

				if (WebChartModel != null)
				{
					WebChartModel.SendServiceMessage(colorHex, device.SensorCount, (int)LibGlobalSettings.Settings.MaxForce, device.MultiSensorLayout, device.DeviceName, LibGlobalSettings.Settings.PatientID, (byte)PdoDataset.PD.DevicesCount, number);
					WebChartModel.SendAddServMessage(device, device.DeviceName, LibGlobalSettings.Settings.PatientID, number);

					// Pressure messages are sent only when pressure is being shown.
					if (LibGlobalSettings.Settings.IsPressurePresent)
						WebChartModel.SendPressureMessagee(device, device.DeviceName, LibGlobalSettings.Settings.PatientID, number);
				}
			}
		}

		private void SetStartButtonText(string text)
		{
			StartButton.Text = text;
			// The bar page carries its own start button, which must show the same text.
			if (BarPagePresent)
				barPage.SetStartButtonText(text);
		}

		protected bool MakeLowBatteryAlert()
		{
			// Only the first ready device with a low battery raises its alert; true tells the
			// caller that an alert was shown.
			foreach (var device in ConnectedDevices)
				if (device.Ready && device.IsBatteryLow)
				{
					device.MakeLowBatteryAlert();
					return true;
				}

			return false;
		}

		private void DoMeasurementTimer()
		{
			// InspectStartService and serviceCounter track how long the stream has had to produce
			// its first sample once a device reports that it started or has an error.
			InspectStartService = false;
			var serviceCounter = 0;
			var prevCurCount = 0;

			plotV.RefreshSeries();

			// The tick runs every 100 ms. Each check below that stops the measurement returns
			// false, which ends the timer, so stop reasons are ranked by their order here.
			Device.StartTimer(TimeSpan.FromMilliseconds(100), () =>
			{
				if (TestCorruptedData())
				{
					StopMeasurement(StopMeasurementReason.CorruptedData);
					return false; // runs only once
				}

				MakeFeedback();

				if (ConnectedDevices.Any(device => device.NeedToResend))
				{
					StopMeasurement(StopMeasurementReason.NeedToResend);
					return false;
				}

				if (MeasurementTime > _maxMeasurementTime)
				{
					StopMeasurement(StopMeasurementReason.MaxTimeReached);
					return false; // runs only once
				}

				// A phone about to switch off ends the run, so the data is saved while it still can be.
				if (_battery.RemainingChargePercent <= 2 && _battery.Status != BatteryStatus.Charging)
				{
					StopMeasurement(StopMeasurementReason.PhoneBatteryLow);
					return false;
				}

				if (ConnectedDevices.Any(device => device.IsStreamStarted) ||
				    ConnectedDevices.Any(device => device.ErrorMessage.Length > 0))
				{
					InspectStartService = true;
				}

				if (InspectStartService)
				{
					// After 40 ticks (about 4 s) with no sample stored, the service is taken as
					// not started. The test uses equality, so the check happens only once.
					serviceCounter++;
					if (serviceCounter == 40 && FLC.CurCount == 0)
					{
						StopMeasurement(StopMeasurementReason.ServiceNotStarted);
						return false;
					}
				}

				if (!IsMeasurementStarted) // stop button was pressed
				{
					StopMeasurement(StopMeasurementReason.ButtonPressed);
					TrackballOptionsButton.IsEnabled = true;
					return false; // runs only once
				}

				// The error flag is cleared on every tick, so only errors found in this tick stop
				// the run.
				ErrorOccured = false;

				foreach (var device in ConnectedDevices)
				{
					if (device.RadioModuleErrorsProcess())
					{
						StopMeasurement(StopMeasurementReason.RadioModuleError);
						return false; // runs only once
					}
				}

				if (ErrorHadOccured())
				{
					StopMeasurement(StopMeasurementReason.ErrorOccured);
					return false;
				}

				// The disbalance check starts only once the elapsed time passes
				// WidthOfZeroDispersion.
				if (LibGlobalSettings.Settings.IgnoreDisbalance && MeasurementTime > LibGlobalSettings.Settings.WidthOfZeroDispersion)
				{
					var measureError = false;
					foreach (var bleDevice in ConnectedDevices)
					{
						// A device whose current force is at or below the upper zero limit before
						// it was ever marked as measured stops the run; otherwise it is marked, so
						// each device passes this check only once.
						if (bleDevice.GetCurrentForce(LibGlobalSettings.Settings.AudioOn == AudioOnType.AveForce) <=
								LibGlobalSettings.Settings.UpperZeroLimitVarianceMeasurement &&
								!bleDevice.VarianceLimitsMeasured)
						{
							measureError = true;
							break;
						}

						bleDevice.VarianceLimitsMeasured = true;
					}

					if (measureError)
					{
						StopMeasurement(StopMeasurementReason.DisbalanceError);
						return false; // runs only once
					}
				}

				// TotalCount counts timer ticks, not samples.
				FLC.TotalCount++;

				if (MeasurementDataProducer.ConnectionLost)
				{
					var errorMessage = "Unknown error";
					// The first non-empty device error message is shown; if there is none, the
					// text stays "Unknown error".
					foreach (var bleDevice in ConnectedDevices)
					{
						if (bleDevice.ErrorMessage.Length > 0)
						{
							errorMessage = bleDevice.ErrorMessage;
							break;
						}
					}

					ShowObmErrorStop(errorMessage);
					return false;
				}


				// The plot, the force labels and the time caption are refreshed every 100 new
				// samples instead of on every tick.
				if (FLC.CurCount - prevCurCount >= 100)
				{
					prevCurCount = FLC.CurCount;

					// For example, with prevCurCount at 200, the refresh happens once CurCount
					// reaches 300.
					UpdateRealTime();

					UpdateForceLabels(int.MaxValue);

					UpdateTimeCaption(TimeLabel);
				}

				TestMeasurementTime();

				return true;
			});
		}

		/// <summary>
		/// Time since the measurement started.
		/// </summary>
		private TimeSpan MeasurementTime => DateTime.Now - StartMeasureTime;

		/// <summary>
		/// Set by a timer tick's checks when the measurement cannot go on.
		/// </summary>
		private bool ErrorOccured { get; set; }

		private bool ErrorHadOccured()
		{
			// A too small MTU cuts the parcels, so their data cannot be used.
			ErrorOccured |= MeasurementDataProducer.IsBadMtu;
			return ErrorOccured;
		}

		private bool TestCorruptedData()
		{
			return MeasurementDataProducer.CorruptedData;
		}

		/// <summary>
		/// The check before an OBM run lasts three seconds; then the OBM run starts, unless the
		/// check found data that was too high.
		/// </summary>
		private void TestMeasurementTime()
		{
			// StartObmMeasurement clears ForceReceiveType before its first await, so this handover
			// fires only once.
			if (ForceReceiveType == ForceReceiveTypes.TestBeforeOBM && MeasurementTime > TimeSpan.FromSeconds(3))
				_ = StartObmMeasurement(false);
		}

		private async void ShowObmErrorStop(string message)
		{
			// The measurement is stopped before the alert is awaited, so the message appears after
			// the run has ended.
			StopMeasurement(StopMeasurementReason.ConnectionLost);
			await DisplayAlert(Consts.ProgramCaption, message, "Ok");
		}

		private void CreateBackupHeader()
		{
			// The header is refreshed from the current device set before it is serialized.
			_loadedFileHeader.TranslateBLEDevice(PdoDataset.PD);

			PDOTranslator translator = new PDOTranslator(_loadedFileHeader, -1, -1, -1);

			byte[] mainHeader = translator.GetMainHeaders(false);

			// Without a main header, no backup is stored and "TakeHeader" is not sent.
			if (mainHeader == null)
				return;
			byte[] addHeader = translator.GetAddaMotionHeader();

			DataSerializeClass.SetbackupMainHeader(ref mainHeader, mainHeader.Length);
			DataSerializeClass.SetbackupAddMotionHeader(ref addHeader);

			MessagingCenter.Send(this, "TakeHeader");
		}

		internal void UpdateTimeCaption(Label label)
		{
			UpdateTimeCaption(label, FLC.GetMeasurementTime());
		}

		public void UpdateTimeCaption(Label label, TimeSpan timeValue)
		{
			// The label is updated on the main thread because the timer callbacks can call this.
			Device.BeginInvokeOnMainThread(() =>
			{
				label.Text = Utilities.FormatTime(timeValue);
			});
		}

		private void MakeFeedback()
		{
			// This flag guards against re-entry while a feedback pass is still running.
			if (_makingFeedback)
				return;

			_makingFeedback = true;

			try
			{
				// Feedback is skipped when biofeedback is off, when there is no data yet, or when
				// the selected sensor is one of the placeholder entries.
				if (!LibGlobalSettings.Settings.Biofeedback || FLC.IsEmpty ||
				    _sensorForBiofeedback == ("   ok   ", -1) ||
				    _sensorForBiofeedback == ("   none   ", -1) ||
				    _sensorForBiofeedback == SensorNotSelected)
					return;

				var sensor = _sensorForBiofeedback.SensorNo;

				var values = FLC.GetDataList(_sensorForBiofeedback.Label);

				// In averaged-force mode, feedback waits until there are more step definitions
				// than the configured number of averaged cycles.
				if (LibGlobalSettings.Settings.AudioOn == AudioOnType.AveForce && values.StepDefinitions.Count <= LibGlobalSettings.Settings.AveragedCycles)
					return;

				var soundStarted = false;

				switch (LibGlobalSettings.Settings.FeedbackSoundOrVibrate)
				{
					case FeedbackType.Sound:

						// At most the latest 15 items are checked; for example, with
						// _lastFeedbackItem at 100 and 130 values, checking starts at 115.
						if (values.Count - _lastFeedbackItem > 15)
							_lastFeedbackItem = values.Count - 15;

						for (var i = _lastFeedbackItem; i < values.Count; i++)
						{
							MakeFeedbackFor(values, i, sensor, ref soundStarted);
							// One sound per pass is enough, so the loop stops at the first item
							// that plays one.
							if (soundStarted)
								break;
						}

						// The next pass starts after the last value checked in this one.
						_lastFeedbackItem = values.Count;

						break;
					case FeedbackType.Vibrate:

						// Vibration reacts only to the newest value.
						MakeFeedbackFor(values, values.Count - 1, sensor, ref soundStarted);

						break;
				}
			}
			finally
			{
				_makingFeedback = false;
			}
		}

		private void MakeFeedbackFor(IDataList data, int index, int curSensor, ref bool soundStarted)
		{
			var curValue = data.GetValueForDisplay(index, curSensor,
				LibGlobalSettings.Settings.AudioOn == AudioOnType.AveForce);

			// Negative display values produce no feedback.
			if (curValue < 0)
				return;

			var type = FeedbackSoundType.None;

			var lowerLimit = LibGlobalSettings.Settings.IsPressurePresent
				? LibGlobalSettings.Settings.LowerPressureLimit
				: LibGlobalSettings.Settings.LowerLimit;

			var upperLimit = LibGlobalSettings.Settings.IsPressurePresent
				? LibGlobalSettings.Settings.UpperPressureLimit
				: LibGlobalSettings.Settings.UpperLimit;

			var playSound = false;
			switch (LibGlobalSettings.Settings.FeedbackGoodOrBad)
			{
				// Good feedback plays only while the value stays inside the inclusive lower and
				// upper limits.
				case FeedbackKind.Good:
					playSound = curValue >= lowerLimit && curValue <= upperLimit;
					if (playSound)
						type = FeedbackSoundType.Ok;

					break;
				// Bad feedback plays outside the limits and marks whether the value fell below or
				// rose above them.
				case FeedbackKind.Bad:
					var lowerAware = curValue < lowerLimit;
					var higherAware = curValue > upperLimit;
					playSound = lowerAware || higherAware;
					if (lowerAware)
						type = FeedbackSoundType.Below;

					if (higherAware)
						type = FeedbackSoundType.Above;

					break;
			}

			if (!playSound)
				return;

			switch (LibGlobalSettings.Settings.FeedbackSoundOrVibrate)
			{
				case FeedbackType.Sound:

					DependencyService.Get<IMainActivity>().PlaySound(type);
					// Setting soundStarted lets MakeFeedback stop scanning after this item.
					soundStarted = true;
					break;
				case FeedbackType.Vibrate:

					DependencyService.Get<IMainActivity>().MakeVibration(50);

					break;
			}
		}

		private async Task
			StartObmMeasurement(bool continueExisting)
		{
			// Clearing the flag and the receive type ends the test stream's tick handling.
			IsMeasurementStarted = false;
			ForceReceiveType = ForceReceiveTypes.None;

			if (!continueExisting)
			{
				// Devices in a fresh OBM run have their test stream stopped and the page
				// unregistered as a callback; a continued run leaves them as they are.
				foreach (var device in ConnectedDevices)
				{
					if (device.Ready)
					{
						device.SendStopMeasurementCommand(DateTime.Now);
						device.UnregisterCallback(this);
					}
				}
			}


			await LoadIndicator.Hide();

			// Data that was too high during the test blocks a new OBM run, but not a continued
			// one.
			if (isCorruptedData && !continueExisting)
			{
				await DisplayAlert("Measurement will not be started", DataTooHighMessage, "OK");
				return;
			}

			// The handler unsubscribes on its first call, so only one file notification is handled
			// per OBM start.
			MessagingCenter.Subscribe<string>(this, "ObmFileIsReady", filename =>
			{
				MessagingCenter.Unsubscribe<string>(this, "ObmFileIsReady");
				FileSavedInObm(filename);
			});

			// The bar page is a modal over this page and is closed before the OBM window is
			// pushed.
			if (BarPagePresent)
				await Navigation.PopModalAsync(false);
			PrepareToMeasurement();
			StartMeasureTime = DateTime.Now;
			await Navigation.PushAsync(new OBMWindow(ConnectedDevices, continueExisting), false);
		}

		private async void UpdateRealTime()
		{
			// Memory is collected through the platform file worker before each plot refresh.
			DependencyService.Get<IFileWorker>().CollectCG();
			await plotV.UpdatePlot(false, false);
			plotV.GetZeroZoom();
		}

		private void ClearLabels()
		{
			_childLabelsList.ForEach(l => l.Text = "");
			TotalForceLabel.Text = "";

			UpdateTimeCaption(TimeLabel, TimeSpan.FromMilliseconds(0));
		}


		private void PaintPlot()
		{
			plotV.StartPainting();
		}


		private bool AreDevicesReady()
		{
			return ConnectedDevices.Any();
		}

		private void SetButtonsEnabled()
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				var isReady = AreDevicesReady();

				// The zero button follows device readiness only after a measurement, not after a
				// file was opened.
				if (LastOperation == Mathematics.CalculationType.FromMeasure)
					ZeroButton.IsEnabled = isReady;

				StartButton.IsEnabled = isReady;
			});
		}

		private async Task OpenFile(NovelFileInfo fileInfo)
		{
			await LoadIndicator.Show(this, "");
			try
			{
				if (App.IsIOS)
					plotV.SetTrackballVis(false);

				// If a background recalculation is still running, it is cancelled, and its task is
				// released only if it already completed. A fresh token is then created for the
				// next recalculation.
				await Task.Delay(700);

				if (_taskRecalculateInBackground != null && _taskRecalculateInBackground.Status == TaskStatus.Running)
				{
					FLC.CloseCalc();
					_taskToken?.Cancel();
					if (_taskRecalculateInBackground.IsCompleted)
					{
						_taskRecalculateInBackground?.Dispose();
						_taskRecalculateInBackground = null;
					}
				}

				_taskToken?.Dispose();
				_taskToken = new CancellationTokenSource();

				plotV.HideTb2();

				CutOption = false;
				HideTrackBall();

				plotV.SetSeriesAnimDuration(false);

				var fileWorker = DependencyService.Get<IFileWorker>();

				var fileName = fileInfo.FullFilename;

				// The full filename is preferred, with the short name as the fallback; if both are
				// empty, nothing is opened.
				if (string.IsNullOrEmpty(fileName))
					fileName = fileInfo.FileName;

				if (string.IsNullOrEmpty(fileName))
				{
					DependencyService.Get<IMainActivity>().MakeLongToast("File does not exist");
					return;
				}

				fileName = Utilities.GetFullFileName(fileName, FileKind.Pdo);

				if (!Utilities.Exists(fileName, FileKind.Pdo))
				{
					DependencyService.Get<IMainActivity>().MakeLongToast("File does not exist");
					return;
				}

				_openFileName = fileName;

				PdoDataset.PD.LastOperation = Mathematics.CalculationType.FromFile;

				var path = fileWorker.GetDeviceSpecificPath(fileName);

				// The reader fills FLC and reports progress, shown as a percentage; for example, 3
				// of 12 gives 25.
				await new PdoFileReaderAcc().ReadAllFileAccAsync(path, FLC, false, (curr, total) =>
				{
					LoadIndicator.Percent(100 * curr / total);
				});

				plotV.PlotChangeUnits();

				_loadedFileHeader.TranslateBLEDevice(PdoDataset.PD, Utilities.DateForFileHeader(fileInfo.FileDateTime));

				Device.BeginInvokeOnMainThread(() =>
				{
					LastOperation = Mathematics.CalculationType.FromFile;

					FilenameLabel.Text = fileInfo.SubjectName + " " +
					                     fileInfo.FileDateTime.ToString("dd/MM/yy HH:mm:ss:fff");

					CommentsLabel.Text = fileInfo.Comments;
					PeriodLabel.Text = fileInfo.PeriodInfo;
				});

				LibGlobalSettings.Settings.FileBodyWeight = PdoDataset.PD.BodyWeight;

				plotV.SetDeviceDescriptionToAndroid();
				TurnOnSelectingCurvesCheckboxes();

				// The file's time of day becomes the base for time display.
				_baseFileTime = fileInfo.FileDateTime.TimeOfDay;

				try
				{
					var tempTime = FLC.GetMeasurementTime();
					UpdateTimeCaption(TimeLabel, tempTime);
					TimeLabel.MaxTime = tempTime;
				}
				catch (Exception e)
				{
					Utilities.TrackError(e);
					throw;
				}

				_scaleZoom = 1;
				// An ASCII save is offered only when the file does not already have an ASCII copy.
				_saveAsciiEnabled = !fileInfo.HaveASCII;

				_taskRecalculateInBackground = Task.Run(() =>
				{
					FLC.RecalculateAsync();
				}, _taskToken.Token);

				// When averaged peak force is on, the plot waits for the recalculation to finish,
				// because the averages come from it.
				if (LibGlobalSettings.Settings.AveragePeakForce)
					await WaitForBackgroundRecalc(false);

				Device.BeginInvokeOnMainThread(async () =>
				{
					plotV.BatchBegin();

					try
					{
						// In pressure mode, only single-sensor devices have their curve toggled
						// on.
						foreach (var description in PdoDataset.PD.DeviceDescriptions)
						{
							var isAllZonesFilled = LibGlobalSettings.Settings.IsPressurePresent &&
													 description.SensorCount != 1;
							description.IsToggled = !isAllZonesFilled;
						}

						plotV.UpdatePlotColors(PdoDataset.PD.PdoDeviceDescriptions);

						// minArea is the smallest positive zone area of the first device that lies
						// below 0.01. In pressure mode the maximum becomes MaxForce / (minArea ×
						// 1000); for example, 500 with an area of 0.005 gives 100.
						var minArea = 0.01f;
						foreach (var zone in PdoDataset.PD.DeviceDescriptions[0].Zones)
							if (zone.Area.ValueM < minArea && zone.Area.ValueM > 0)
								minArea = zone.Area.ValueM;

						var maxValue = FLC.MaxForce;
						if (LibGlobalSettings.Settings.IsPressurePresent)
							maxValue /= minArea * 1000;

						UpdatePlotYaxis(maxValue);

						try
						{
							// Errors from the initial zoom are ignored, so the rest of the plot
							// setup still runs.
							plotV.Zoomingf(1, 0);
						}
						catch
						{
						}

						plotV.MakeVisible(true);

						TrackballOptionsButton.IsEnabled = true;

						plotV.SetTrackballVis(true);
						if (!TrackballAdded)
						{
							plotV.AddTrackballs();
							TrackballAdded = true;
						}

						plotV.HideTb();

						plotV.SetAccVisibility(true, IsAccelerationToggled);
						await plotV.UpdatePlot(false, true, FLC.AccValues);
					}
					finally
					{
						plotV.BatchCommit();
					}
				});

				SetSaveButtonsEnabled(true);
				if (App.IsIOS)
				{
					await Task.Yield();
					plotV.RezetIOSZoom();
				}
			}
			catch (Exception e)
			{
				// A "BadFile" error ends the load quietly; any other error is tracked and rethrown
				// after the finally block runs.
				if (e.Message != "BadFile")
				{
					Utilities.TrackError(e);
					throw;
				}
			}
			finally
			{
				// The zoom lock is released and the loader hidden whether the load succeeded or
				// not.
				ZoomAndMoveLock = false;

				await LoadIndicator.Hide();
			}
		}

		private void TurnOnSelectingCurvesCheckboxes()
		{
			// Zones 0 to 4 of every device description are toggled on, five zones in all.
			foreach (var device in PdoDataset.PD.DeviceDescriptions)
				for (byte i = 0; i <= 4; i++)
					device.Zones[i].IsToggled = true;

			// The three acceleration toggles are switched on only when the file holds acceleration
			// data.
			if (FLC.AccValues.Count > 0)
				for (byte i = 0; i < 3; i++)
					IsAccelerationToggled[i] = true;
		}

		private void UpdatePlotYaxis(double maxValue)
		{
			var settings = LibGlobalSettings.Settings;
			// A file's own maximum with 20% headroom is used only when the settings ask for it,
			// the data came from a file and FLC.MaxCount is above zero; for example, 250 gives
			// 300. Otherwise the configured maximum pressure or force is used.
			var maximum = settings.UseMaxForceFromFile && LastOperation == Mathematics.CalculationType.FromFile && FLC.MaxCount > 0
				? maxValue * 1.2
				: settings.IsPressurePresent ? settings.MaxPressure : settings.MaxForce;
			plotV.SetMaximumAndAutoscroll(maximum, FLC.TotalCount);
		}
	}
}
