/*
 * Routes incoming force data by the current receive mode, builds the curve-selection panel whose
 * switches show or hide plot series and acceleration axes, and fills and refreshes the per-device
 * force and step labels. Curve switches carry an AutomationId of device name, separator and curve
 * kind, which CurveSwitchToggled splits back apart to set toggle flags on the device description
 * and the matching plotV series. The setup routines call the toggle handlers directly with the
 * stored state, so the plot follows the panel each time it is rebuilt. Labels made in
 * FillChildLabelsLayout are found again in UpdateForceLabels by device name plus "Force" or
 * "Step". The rest handles save-button state, button press colors, the web chart connection,
 * device disconnection and opening a file saved in OBM.
 */
using CommonLib.Classes;
using CommonLib.Classes.Mathematics;
using loadpad.FilesPagesHelpers;
using loadpad.Helpers;
using loadpad.Interfaces;
using loadpad.Plot;
using loadpad.Popup;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static loadpad.Helpers.FileListClass;
using static loadpad.Helpers.MeasurementDataProducer;
using static loadpad.Helpers.Utilities;
using Mathematics = CommonLib.Classes.Mathematics;

namespace loadpad
{
	public partial class MainPageSecondTry : ContentPage, ICallback, IMainPage
	{
		public void OnForceData(IBleDevice device, IRawMeasurementData data)
		{
			// In bipedal calibration the data goes to MeasurementDataProducer; in the pre-OBM test
			// only the corruption flag can be raised; any other mode just logs.
			switch (ForceReceiveType)
			{
				case ForceReceiveTypes.BipedalCalibration:
					InspectStartService = true;
					MeasurementDataProducer.Produce(data);
					break;
				case ForceReceiveTypes.TestBeforeOBM:
					if (device.IsCorruptedData(data))
					{
						isCorruptedData = true;
					}
					break;
			}
			App.Logger.WriteDebugLog($"Device: {data.Device.Name}. Mode: {ForceReceiveType}. Force data received: {data}");
		}

		public void OnBatteryLow(IBleDevice device)
		{
		}

		async void SelectCurvesButtonClick(object sender, EventArgs e)
		{
			// The trackball position is read as a time before the column width changes, because
			// the chart is laid out again and the same moment is restored from that time
			// afterwards.
			int i = DependencyService.Get<IXFormToNativeValueChartTranslator>().PositionIndex();
			float time = FileListClass.FLC.GetTimeFromIndex(i);
			await Task.Yield();
			_isSelectingCurvesVisible = !_isSelectingCurvesVisible;
			if (_isSelectingCurvesVisible)
			{
				// Column 2 holds the curve-selection frame: a width of 120 shows it and 0 hides
				// it.
				MainGrid.ColumnDefinitions[2].Width = new GridLength(120, GridUnitType.Absolute);
				SetupSelectingCurvesFrame();
			}
			else
			{
				MainGrid.ColumnDefinitions[2].Width = new GridLength(0, GridUnitType.Absolute);
				DrawLegend();
			}
			// The trackball is restored only when data is loaded, since with TotalCount of 0 there
			// is no time to move to.
			if (FileListClass.FLC.TotalCount > 0)
			{
				plotV.TrackballLayoutUpdate();
				await Task.Yield();
				await plotV.SetTrackBallFromTime(time, CutOption, false);
			}
		}

		private void SetupSingleFrameControls(IPdoDeviceDescription device, int index)
		{
			// Index 0 is the whole device, 1..SensorCount are its zones and AveSwitchIndex is the
			// average; any other index past SensorCount adds nothing.
			if (index > device.SensorCount && index != AveSwitchIndex) return;
			// With pressure present, a multi-sensor device gets no whole-device switch, only its
			// zone switches.
			if (LibGlobalSettings.Settings.IsPressurePresent && index == 0 && device.SensorCount != 1)
				return;
			var layout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
			};


			var sw = new Switch
			{
				IsToggled = NeedToShowArea(device, index)
			};
			// The handler is attached after IsToggled is set in the initializer, so that first
			// value does not raise Toggled.
			sw.Toggled += CurveSwitchToggled;
			layout.Children.Add(sw);
			var label = new Label
			{
				MinimumWidthRequest = 30,
				FontSize = 12,
				VerticalTextAlignment = TextAlignment.Center,
			};
			bool isToggled;

			if (index == AveSwitchIndex)
			{
				label.Text = device.DeviceName + " ave";
				// The AutomationId is the device name, SwitchSeparator and the curve kind
				// (SwitchAve, a zone number or SwitchFullDevice); CurveSwitchToggled parses it
				// back, e.g. zone 3 becomes name + separator + "3".
				sw.AutomationId = device.DeviceName + SwitchSeparator + SwitchAve;
				sw.OnColor = device.TotalColor;
				isToggled = device.IsAveToggled;
			}
			else if (index > 0)
			{
				// Switch indices for zones start at 1 while PdoZones is zero-based, hence index -
				// 1.
				label.Text = " " + device.PdoZones[index - 1].Name;
				if (LibGlobalSettings.Settings.IsPressurePresent)
					label.Text = device.DeviceName + " -" + label.Text;
				sw.AutomationId = device.DeviceName + SwitchSeparator + index;
				sw.OnColor = device.PdoZones[index - 1].ZoneColor;
				isToggled = device.PdoZones[index - 1].IsToggled;
			}
			else
			{
				label.Text = device.DeviceName;
				sw.AutomationId = device.DeviceName + SwitchSeparator + SwitchFullDevice;
				sw.OnColor = device.TotalColor;
				isToggled = device.IsToggled;
			}
			layout.AutomationId = label.Text;
			layout.Children.Add(label);

			SelectingCurvesStackLayout.Children.Add(layout);
			// The handler is run with the stored toggle state so the device flags and plot series
			// agree with it, independent of the IsToggled value the switch was created with.
			ToggledEventArgs eventArgs = new ToggledEventArgs(isToggled);
			CurveSwitchToggled(sw, eventArgs);
		}

		private void CurveSwitchToggled(object sender, ToggledEventArgs args)
		{
			string automationId = ((Switch) sender).AutomationId;
			var t = automationId.Split(SwitchSeparator);
			// The device is looked up by the name part; an unknown name is reported and the switch
			// change is ignored.
			var d = PdoDataset.PD.DeviceDescriptions.FirstOrDefault(d => d.DeviceName == t[0]);
			if (d == null)
			{
				Utilities.TrackError(new Exception(),
					new KeyValuePair<string, string>("CurveSwitchToggled - wrong tag", automationId));
				return;
			}
			var curveType = t[1];
			int j;
			switch (curveType)
			{
				case SwitchFullDevice:
					j = 0;
					d.IsToggled = args.Value;
					break;
				case SwitchAve:
					// The average series follows the zones: a single-sensor device uses index 1,
					// otherwise SensorCount + 1, e.g. 4 sensors give series 5.
					j = d.SensorCount == 1 ? d.SensorCount : d.SensorCount + 1;
					d.IsAveToggled = args.Value;
					break;
				default:
					// Any other kind is a zone number; Zones is zero-based, so zone 2 sets
					// Zones[1].
					j = int.Parse(curveType);
					d.Zones[j - 1].IsToggled = args.Value;
					break;
			}
			plotV.SeriesVisibility(d, j, args.Value);
			DrawLegend();
		}

		private  void SetupFrameControlsForOneDevice(IPdoDeviceDescription device)
		{
			// A device without sensors gets no switches, and a single-sensor device gets only the
			// whole-device switch.
			if (device.SensorCount == 0) return;
			SetupSingleFrameControls(device, 0);
			if (device.SensorCount > 1)
				for (byte i = 1; i <= device.SensorCount; i++)
					SetupSingleFrameControls(device, i);
		}
		private void SetupFrameAveForOneDevice(IPdoDeviceDescription device)
		{
			if (device.SensorCount == 0) return;
			var aveDeviceFlag = LibGlobalSettings.Settings.IsPressurePresent && device.SensorCount == 1;
			// The average switch is masked only when pressure is present on a multi-sensor device;
			// without pressure, or for a single-sensor device, it is added.
			var aveMasked = LibGlobalSettings.Settings.IsPressurePresent && aveDeviceFlag == false;
			if (!aveMasked)
				SetupSingleFrameControls(device, AveSwitchIndex);
		}

		private void SetupSelectingCurvesFrame()
		{
			// The flag stays set for the whole rebuild and is cleared in finally even if a step
			// throws; BatchBegin and BatchCommit group the layout changes.
			isCurvesFrameUpdated = true;
			SelectingCurvesStackLayout.BatchBegin();
			try
			{
				SelectingCurvesStackLayout.Children.Clear();
				if (PdoDataset.PD.PdoDeviceDescriptions != null)
				{
					// On Android the average switches of every device come first, then the
					// per-device switches; elsewhere each device's average follows its own
					// switches.
					if (App.IsAndroid)
					{
						if (LibGlobalSettings.Settings.AveragePeakForce)
						{
							foreach (var d in PdoDataset.PD.PdoDeviceDescriptions)
							{
								SetupFrameAveForOneDevice(d);
							}
						}
						foreach (var d in PdoDataset.PD.PdoDeviceDescriptions)
						{
							SetupFrameControlsForOneDevice(d);
						}
					}
					else
					{
						foreach (var d in PdoDataset.PD.PdoDeviceDescriptions)
						{
							SetupFrameControlsForOneDevice(d);
							if (LibGlobalSettings.Settings.AveragePeakForce)
								SetupFrameAveForOneDevice(d);
						}
					}
				}

				if (IsAccelerationVisible())
				{
					SetupFrameControlsForAccelerator(AcceleratorAxes.accX);
					SetupFrameControlsForAccelerator(AcceleratorAxes.accY);
					SetupFrameControlsForAccelerator(AcceleratorAxes.accZ);
				}
			}
			finally
			{
				isCurvesFrameUpdated = false;
				SelectingCurvesStackLayout.BatchCommit();
				DrawLegend();
			}
		}

		private void SetupFrameControlsForAccelerator(AcceleratorAxes axe)
		{
			var layout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal
			};

			// IsAccelerationToggled is indexed by the axis enum value, the same index the toggle
			// handler writes back.
			var sw = new Switch {IsToggled = IsAccelerationToggled[(int) axe]};
			sw.OnColor = plotV.GetAccelerationColor(axe);
			sw.Toggled += AccelerationSwitchToggled;
			layout.Children.Add(sw);

			var label = new Label {Text = axe.ToString()};
			// The AutomationId is the axis enum name, which AccelerationSwitchToggled maps back to
			// index 0, 1 or 2.
			sw.AutomationId = label.Text;
			layout.Children.Add(label);

			SelectingCurvesStackLayout.Children.Add(layout);
			ToggledEventArgs eventArgs = new ToggledEventArgs(IsAccelerationToggled[(int)axe]);
			AccelerationSwitchToggled(sw, eventArgs);
		}

		private void AccelerationSwitchToggled(object sender, ToggledEventArgs args)
		{
			var toggledSwitch = sender as Switch;

			string axeName = toggledSwitch.AutomationId;
			byte axisIndex = 0;
			// A name other than accX, accY or accZ leaves axisIndex at 0.
			switch (axeName)
			{
				case "accX":
					axisIndex = 0;
					break;
				case "accY":
					axisIndex = 1;
					break;
				case "accZ":
					axisIndex = 2;
					break;
			}

			plotV.SeriesAccelerationVisibility(axisIndex, args.Value);
			IsAccelerationToggled[axisIndex] = args.Value;
			DrawLegend();
		}

		private void SetSaveButtonsEnabled(bool enabled)
		{
			SaveASCIIButton.IsEnabled = enabled;
			SavePdoButton.IsEnabled = enabled;
		}

		void AddRealTimeString()
		{
			void RemoveChildFromLayout(StackLayout parent)
			{
				foreach (var p in parent.Children)
				{
					// Removal stops the loop at once, because changing Children while it is being
					// enumerated would throw.
					if (p.Id == _realTimeLabel.Id)
					{
						parent.Children.Remove(_realTimeLabel);
						break;
					}
				}
			}

			// The label is taken from whichever layout holds it: the other orientation's after a
			// turn, this orientation's when called again without one.
			void RemoveChild()
			{
				RemoveChildFromLayout(LegendTimeLayout);
				RemoveChildFromLayout(UpperLabel);
			}

			// The label is emptied each call and placed again only when the last operation was a
			// file load.
			_realTimeLabel.Text = "";
			RemoveChild();
			if (PdoDataset.PD.LastOperation == Mathematics.CalculationType.FromFile)
			{
				_realTimeLabel.FontSize = 10;
				if (_deviceOrientation == Orientation.Landscape)
				{
					UpperLabel.Children.Add(_realTimeLabel);
					_realTimeLabel.HorizontalOptions = LayoutOptions.End;
				}
				else
				{
					LegendTimeLayout.Children.Add(_realTimeLabel);
					LegendTimeLayout.VerticalOptions = LayoutOptions.Center;
					_realTimeLabel.VerticalOptions = LayoutOptions.Start;
					_realTimeLabel.HorizontalOptions = LayoutOptions.Start;
				}
			}
		}

		void FillChildLabelsLayout()
		{
			ChildLabelsLayout.BatchBegin();
			try
			{
				_childLabelsList.Clear();
				ChildLabelsLayout.Children.Clear();
				if (PdoDataset.PD.DeviceDescriptions == null) return;

				// Wider labels leave room for three decimals when FractionForces is on, one
				// decimal otherwise.
				var labelWidth = LibGlobalSettings.Settings.FractionForces ? 88 : 68;
				foreach (var d in PdoDataset.PD.DeviceDescriptions)
				{
					var device = (IPdoDeviceDescription) d;
					var deviceColor = Color.Black;
					// A description that does not yield an IPdoDeviceDescription falls back to
					// black text.
					if (device != null)
						deviceColor = device.TotalColor;
					var layout = new StackLayout
					{
						Orientation = StackOrientation.Vertical,
						Margin = new Thickness(2, 0, 2, 0)
					};

					var label = new Label
					{
						AutomationId = d.DeviceName + "Force",
						Text = "",
						FontSize = 14,
						FontAttributes = FontAttributes.Bold,
						TextColor = deviceColor,
						MinimumWidthRequest = labelWidth,
						WidthRequest = labelWidth,
						HorizontalTextAlignment = TextAlignment.Start,
						MinimumHeightRequest = 16,
						VerticalTextAlignment = TextAlignment.Center
					};

					layout.Children.Add(label);
					// Both labels go into _childLabelsList, which UpdateForceLabels searches by
					// AutomationId.
					_childLabelsList.Add(label);

					label = new Label
					{
						AutomationId = d.DeviceName + "Step",
						Text = "",
						FontSize = 10,
						TextColor = deviceColor,
						MinimumWidthRequest = labelWidth,
						WidthRequest = labelWidth,
						HorizontalTextAlignment = TextAlignment.Start
					};

					layout.Children.Add(label);
					_childLabelsList.Add(label);

					ChildLabelsLayout.Children.Add(layout);
				}
			}
			finally
			{
				ChildLabelsLayout.BatchCommit();
			}
		}

		void UpdateForceLabels(int index)
		{
			// Labels are updated only while data comes from a live measurement.
			if (LastOperation != Mathematics.CalculationType.FromMeasure) return;
			if (PdoDataset.PD?.DeviceDescriptions == null) return;

			string errorMsg = $"PdoDataset.PD.DeviceDescriptions.Length ({PdoDataset.PD.DeviceDescriptions.Length}) ";
			// Each count mismatch is reported once per flag, not on every update.
			if (PdoDataset.PD.DeviceDescriptions.Length != FileListClass.FLC.InsoleDataDictionary.Count && !_wasMessaged1st)
			{
				_wasMessaged1st = true;
				Utilities.TrackError(new InvalidOperationException(errorMsg +
				                                                   $"!= FileListClass.FLC.InsoleDataDictionary.Count ({FileListClass.FLC.InsoleDataDictionary.Count})"));
			}
			if (PdoDataset.PD.DeviceDescriptions.Length != ConnectedDevices.Count && !_wasMessaged2nd)
			{
				_wasMessaged2nd = true;
				Utilities.TrackError(new InvalidOperationException(errorMsg +
				                                                   $"!= ConnectedDevices.Count ({ConnectedDevices.Count})"));
			}

			// -1 means no position to show; int.MaxValue further down means the latest sample.
			if (index == -1) return;
			// The format becomes "F3" or "F1", so 12.3456 shows as "12.346" or "12.3".
			string format = LibGlobalSettings.Settings.FractionForces ? "3" : "1";

			double totalForce = 0;

			// ToList iterates a copy, so the loop works on a fixed set of devices.
			foreach (var d in ConnectedDevices.ToList())
			{
				var device = d;
				var forceLabel = _childLabelsList.FirstOrDefault(lb => lb.AutomationId == device.DeviceName + "Force");
				var stepLabel = _childLabelsList.FirstOrDefault(lb => lb.AutomationId == device.DeviceName + "Step");
				if (!LibGlobalSettings.Settings.IsPressurePresent || device.SensorCount == 1)
				{
					// While measuring, a device that is not ready shows "-" for both force and
					// step.
					if (IsMeasurementStarted && !device.Ready)
					{
						Label(forceLabel, "-");
						Label(stepLabel, "-");
					}
					else
					{
						double value = 0;
						int step = -1;
						var dataList = FLC.GetDataList(device.DeviceName);
						if (dataList != null)
						{
							try
							{
								var i = index;
								if (i == int.MaxValue) i = dataList.Count - 1;
								// An index beyond the data skips this device and leaves its labels
								// as they were.
								if (i >= dataList.Count)
									continue;
								value = dataList.GetValueForDisplay(i, 0);
								// A negative value leaves the labels unchanged and is not added to
								// the total.
								if (value >= 0)
								{
									step = dataList.GetStepNumber(i);
									// During a measurement a sample without a step shows the last
									// defined step instead of "-".
									if (IsMeasurementStarted && step == -1 && dataList.StepDefinitions.Count > 0)
									{
										var stepDefinitions = dataList.StepDefinitions;
										step = stepDefinitions[stepDefinitions.Count - 1].StepNumber;
									}

									totalForce += value;

									Label(forceLabel, value.ToString("F" + format) +
									                  " " + LibGlobalSettings.Settings.DataUnits);
									Label(stepLabel, " St." + (step > -1 ? step.ToString() : "-"));
								}
							}
							catch (Exception e)
							{
								Utilities.TrackError(e,
									new KeyValuePair<string, string>("UpdateForceLabel ",
										e.Source + Environment.NewLine +
										(dataList != null ? dataList.Description.DeviceName : null) +
										Environment.NewLine + (dataList?.Count()) + Environment.NewLine + index));
								App.Logger.WriteDebugLog("UpdateForceLabels", e);
							}
						}
					}
				}
				else
				{
					// Pressure devices with more than one sensor have their labels hidden.
					if (forceLabel != null)
						forceLabel.IsVisible = false;
					if (stepLabel != null)
						stepLabel.IsVisible = false;
				}
			}

			UpdateTotalForceVisibility();
			if (IsTotalForceVisible())
			{
				// In average peak force mode the total label shows "AVE" instead of the sum.
				if (LibGlobalSettings.Settings.AveragePeakForce)
					TotalForceLabel.Text = "AVE";
				else
					TotalForceLabel.Text =
						totalForce.ToString("F" + format) + " " + LibGlobalSettings.Settings.DataUnits;
			}
		}

		/// <summary>
		/// Sets the text of a device's force or step label; a missing label is skipped.
		/// </summary>
		private static void Label(Label label, string text)
		{
			if (label != null)
				label.Text = text;
		}

		private bool IsTotalForceVisible()
		{
			// The sum is shown only without pressure, with the setting on, and for at most two
			// connected devices.
			return
				!LibGlobalSettings.Settings.IsPressurePresent &&

				LibGlobalSettings.Settings.ShowSumOfInsoleForces &&
				ConnectedDevices.Count <= 2;
		}

		private async Task WaitForBackgroundRecalc(bool withIndicator)
		{
			// Only a task in the Running state is awaited; a null task or one in any other state
			// returns at once.
			if (_taskRecalculateInBackground?.Status != TaskStatus.Running) return;
			if (withIndicator)
				await LoadIndicator.Show(this, "");
			try
			{
				await _taskRecalculateInBackground;
			}
			finally
			{
				// The indicator is hidden even if the awaited task throws; the exception still
				// propagates.
				if (withIndicator)
					await LoadIndicator.Hide();
			}
		}

		private void ButtonPressed(object sender, EventArgs e)
		{
			var but = (Button) sender;
			// CornflowerBlue buttons keep their color; others store their current color and turn
			// LightBlue until ButtonReleased restores it.
			if (but.BackgroundColor == Color.CornflowerBlue)
				return;
			if (_buttonColors.ContainsKey(but))
			{
				_buttonColors[but] = but.BackgroundColor;
			}
			else
			{
				_buttonColors.Add(but, but.BackgroundColor);
			}
			but.BackgroundColor = Color.LightBlue;
		}

		private void ButtonReleased(object sender, EventArgs e)
		{
			var but = (Button)sender;

			if (_buttonColors.ContainsKey(but))
			{
				but.BackgroundColor = _buttonColors[but];
			}
		}

		private async void TestClickInfo(object sender, EventArgs args)
		{
			string answer = await DisplayActionSheet("Select test", "none", null, "Resistance", "Grade III",
				"Grade IV", "Grade V", "Grade VI");
			if (answer == "Resistnmce")
			{
			}
			else if (answer == "Grade III")
			{
			}
			else if (answer == "Grade IV")
			{
			}
			else if (answer == "Grade V")
			{
			}
			else if (answer == "Grade VI")
			{
			}
		}

		private async Task CreateWebChartModel()
		{
			try
			{
				// When enabled with a server set, a model is created and connected, or reconnected
				// if the hub is down or its connection string lacks the current server IP; when
				// disabled, an existing model is disconnected.
				if (LibGlobalSettings.Settings.EnabledWebChart)
				{
					if (!string.IsNullOrWhiteSpace(LibGlobalSettings.Settings.Server_IP))
					{
						if (WebChartModel == null)
						{
							WebChartModel = new SignalRViewModel();
							await WebChartModel.Connect();
						}
						else if (!WebChartModel.HubIsConnected ||
						         WebChartModel.ConnectionString.IndexOf(LibGlobalSettings.Settings.Server_IP) == -1)
						{
							await WebChartModel.ReConnect();
						}
					}
				}
				else if (WebChartModel != null)
				{
					await WebChartModel.Disconnect();
				}
			}
			catch (Exception e)
			{
				// Connection errors are tracked and not rethrown to the caller.
				Utilities.TrackError(e);
			}
		}
		public void DisconnectDevices()
		{
			// Devices stay connected during a measurement or OBM.
			if (IsMeasurementStarted || InOBM) return;

			foreach (var device in Devices)
			{
				if (device.IsConnected)
					device.Disconnect();
			}

			App.Logger.WriteDebugLog("Devices was disconnected");

			// The device descriptions and interface are rebuilt on the main thread after the
			// disconnects are issued.
			Device.BeginInvokeOnMainThread(() =>
			{
				SetupDeviceDescriptions(false);

				SetupInterface();
				SetButtonsEnabled();
				DrawLegend();
			});
		}

		private void FileSavedInObm(string filename)
		{
			Device.BeginInvokeOnMainThread(async () =>
			{
				try
				{
					// The saved file is opened on the main thread; a read or open error is tracked
					// rather than thrown.
					var info = await NovelFileInfo.CreateFromPdoFile(filename);
					await OpenFile(info);
				}
				catch (Exception e)
				{
					Utilities.TrackError(e);
				}
			});
		}

		void  SaveClassFileSavingError(object sender, FileSavingErrorEventArgs args)
		{
			// The saving error message is shown to the user as a long toast.
			DependencyService.Get<IMainActivity>().MakeLongToast(args.Message);
		}
	}
}
