/*
 * Shows step and force statistics for one or two sensors, taken from a TotalStatistic bundle, in a
 * popup page. The constructor fills every label once: body weight, threshold and frame time, then
 * for each side the step, peak-force, loading-rate and force-time-integral values, per-zone
 * contacts and, in pressure mode, zone areas. It also shows or hides sections depending on whether
 * pressure data is present. OnPageSizeChanged reruns SetCaptions and SetupColumns and moves the
 * same cells between a landscape block (rows 3–5) and a portrait block (rows 7–9). SetCaptions
 * reads _left and _right, so the constructor must assign them before calling it.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using CommonLib.Classes;
using CommonLib.Classes.Mathematics;
using CommonLib.Interfaces;

using loadpad.Interfaces;

using Rg.Plugins.Popup.Pages;
using loadpad.Helpers;

namespace loadpad.Popup
{
    public partial class StatisticPage : PopupWithWait
    {
        /// <summary>
        /// Supplies LastOperation, which decides which lower threshold is displayed.
        /// </summary>
        private readonly IMainPage _parent;
        /// <summary>
        /// Left column source: the first statistic in the bundle, which is never null after
        /// construction.
        /// </summary>
        private readonly SingleStatistic _left;
        /// <summary>
        /// Right column source: the last statistic, or null when the bundle holds only one, so
        /// every right-side use goes through a null check.
        /// </summary>
        private readonly SingleStatistic _right;

        public StatisticPage(IMainPage parent, TotalStatistic bundle)
        {
            InitializeComponent();
            _parent = parent;
            BindingContext = bundle;
            // First throws on an empty Statistics sequence, so the bundle must hold at least one
            // entry.
            _left = bundle.Statistics.First();
            _right = bundle.Statistics.Last();
            // With a single entry, First and Last return the same object; clearing _right keeps
            // that sensor from appearing in both columns.
            if (_right == _left) _right = null;
            SensorNameL.Text = _left.DeviceName;
            SensorNameR.Text = _right?.DeviceName;
            // Body weight is stored in newtons and converted to the display units, then rounded so
            // the F03 format below shows exactly what was rounded.
            var bw = Utilities.ConvertWeight(PdoDataset.PD.BodyWeight, WeightUnits.N, LibGlobalSettings.Settings.Units);
            bw = (float)Math.Round(bw, 3);
            BodyWeightLabel.Text = bw.ToString("F03");
            BWUnits.Text = " " + LibGlobalSettings.Settings.Units.ToString();
            // File-based and live calculations use separate lower thresholds.
            var threshold = _parent.LastOperation == CalculationType.FromFile
                                    ? LibGlobalSettings.Settings.LowerThresholdFile
                                    : LibGlobalSettings.Settings.LowerThresholdMeasure;
            ThresholdLabel.Text = threshold.ToString();
            TimePerFrameLabel.Text = _left.TimePerFrame.ToString();
            // The returned precision sets decimals below: peak force uses precision + 1 and
            // loading rate uses precision * 2, so a precision of 2 gives 3 and 4 decimals. The
            // averages are read only after this call.
            byte presision = bundle.ProceedDataForXbw(LibGlobalSettings.Settings);

            if (_left.DeviceName != null)
            {
                // With zero steps the step-based labels keep their XAML defaults, while the
                // force-time integral below is still filled.
                if (_left.StepCount > 0)
                {
                    Utilities.SetText(StepCountL, _left.StepCount);
                    Utilities.SetText(AverageContactTimeL, _left.AverageContactTime);
                    AveragePeakForceL.IsVisible = NeedShowValue(_left);
                    var tempAPF = _left.AveragePeakForce;
                    // In pressure mode the force is divided by TotalArea * 1000. For example, a
                    // total area of 0.02 divides by 20, matching the kPa-based captions used for
                    // this mode.
                    if (LibGlobalSettings.Settings.IsPressurePresent)
                        tempAPF /= ((IDescriptionWithAreas)_left.Header).TotalArea * 1000;
                    Utilities.SetText(AveragePeakForceL, tempAPF, (byte)(presision + 1));
                    // Loading rate has no pressure counterpart, so it is hidden and left unset
                    // when pressure data is present.
                    AverageLoadingRateL.IsVisible = !LibGlobalSettings.Settings.IsPressurePresent;
                    if (!LibGlobalSettings.Settings.IsPressurePresent)
                        Utilities.SetText(AverageLoadingRateL, _left.AverageLoadingRate, (byte)(presision * 2));
                }
            }

            ForceTimeIntegralL.IsVisible = NeedShowValue(_left);
            var tempFTI = _left.ForceTimeIntegral;
            // Same area scaling as the peak force, giving the PTI shown under the "PTI [kPa*s]"
            // caption.
            if (LibGlobalSettings.Settings.IsPressurePresent)
               tempFTI /= ((IDescriptionWithAreas)_left.Header).TotalArea * 1000;
            Utilities.SetText(ForceTimeIntegralL, tempFTI, 1);

            // Mirrors the left-side block; it is skipped entirely when _right was cleared for a
            // single-sensor bundle.
            if (_right?.DeviceName != null)
            {
                if (_right?.StepCount > 0)
                {
                    Utilities.SetText(StepCountR, _right.StepCount);
                    Utilities.SetText(AverageContactTimeR, _right.AverageContactTime);
                    AveragePeakForceR.IsVisible = NeedShowValue(_right);
                    var tempAPF = _right.AveragePeakForce;
                    if (LibGlobalSettings.Settings.IsPressurePresent)
                        tempAPF /= ((IDescriptionWithAreas)_right.Header).TotalArea * 1000; 
                    Utilities.SetText(AveragePeakForceR, tempAPF, (byte)(presision + 1));
                    AverageLoadingRateR.IsVisible = !LibGlobalSettings.Settings.IsPressurePresent;
                    if (!LibGlobalSettings.Settings.IsPressurePresent)                    
                        Utilities.SetText(AverageLoadingRateR, _right.AverageLoadingRate, (byte)(presision * 2));                    
                }
            }

            if (_right != null)
            {
                ForceTimeIntegralR.IsVisible = NeedShowValue(_right);
                var tempFTIR = _right.ForceTimeIntegral;
                if (LibGlobalSettings.Settings.IsPressurePresent)
                    tempFTIR /= ((IDescriptionWithAreas)_right.Header).TotalArea * 1000;
                Utilities.SetText(ForceTimeIntegralR, tempFTIR, 1);
            }
            SetCaptions();
            Utilities.SetText(ABLTLabel, bundle.Ablt, 1);
            Utilities.SetText(CadenceLabel, bundle.Cadence);
            FOIBCaption.IsVisible = !LibGlobalSettings.Settings.IsPressurePresent;
            FOIBLabel.IsVisible = !LibGlobalSettings.Settings.IsPressurePresent;
            ABLTCaption.IsVisible = !LibGlobalSettings.Settings.IsPressurePresent;
            ABLTLabel.IsVisible = !LibGlobalSettings.Settings.IsPressurePresent;

            // NeedShowValue(null) returns true, so with no right sensor the caption always stays
            // visible.
            ForceTimeIntegralCaption.IsVisible = NeedShowValue(_left) || NeedShowValue(_right); 
            ForceTimeIntegralCaption.Text = LibGlobalSettings.Settings.IsPressurePresent ? "PTI [kPa*s]" : "FTI [N*s] ";
            CadenceLayout.IsVisible = !LibGlobalSettings.Settings.IsPressurePresent;
            // Zone names come only from the left header and are reused for both tables. Indexing
            // zones 0–2 requires at least three zones in that header.
            if (_left.SensorCount > 1 || _right?.SensorCount > 1)
            {
                FirstAreaName.Text = ((IDescriptionWithAreas)_left.Header).Zones[0].Name;
                SecondAreaName.Text = ((IDescriptionWithAreas)_left.Header).Zones[1].Name;
                ThirdAreaName.Text = ((IDescriptionWithAreas)_left.Header).Zones[2].Name;
                FirstAreaName2.Text = ((IDescriptionWithAreas)_left.Header).Zones[0].Name;
                SecondAreaName2.Text = ((IDescriptionWithAreas)_left.Header).Zones[1].Name;
                ThirdAreaName2.Text = ((IDescriptionWithAreas)_left.Header).Zones[2].Name;
            }
            FootContactsGrid.RowDefinitions[2].Height = new GridLength(0, GridUnitType.Auto);
            AreasGrid.RowDefinitions[2].Height = new GridLength(0, GridUnitType.Auto);
            // OuterGrid row 2 holds the per-zone contact table. It is sized to content for
            // multi-sensor devices and collapsed to 0 otherwise.
            if (_left.SensorCount > 1 || _right?.SensorCount > 1)
            {
                OuterGrid.RowDefinitions[2].Height = GridLength.Auto;
                SensorNameL3.Text = _left.DeviceName;
                SensorNameR3.Text = _right?.DeviceName;
                if (_left.DeviceName != null)
                {
                    if (_left.SensorCount > 1) 
                    {
                        Utilities.SetText(FirstAreaContactL, _left.GetContactInAreaByName(((IDescriptionWithAreas)_left.Header).Zones[0].Name), 2);
                        Utilities.SetText(SecondAreaContactL, _left.GetContactInAreaByName(((IDescriptionWithAreas)_left.Header).Zones[1].Name), 2);
                        // The last argument is true only for more than two sensors, the same test
                        // applied to the third zone throughout.
                        Utilities.SetText(ThirdAreaContactL, _left.GetContactInAreaByName(((IDescriptionWithAreas)_left.Header).Zones[2].Name), 2, _left.SensorCount > 2);
                    }
                }

                if (_right?.DeviceName != null && _right.SensorCount > 1)
                {
                    // The right side is queried by the left header's zone names, so the two
                    // columns line up by name rather than by position in each header.
                    Utilities.SetText(FirstAreaContactR, _right.GetContactInAreaByName(((IDescriptionWithAreas)_left.Header).Zones[0].Name), 2);
                    Utilities.SetText(SecondAreaContactR, _right.GetContactInAreaByName(((IDescriptionWithAreas)_left.Header).Zones[1].Name), 2);
                    Utilities.SetText(ThirdAreaContactR, _right.GetContactInAreaByName(((IDescriptionWithAreas)_left.Header).Zones[2].Name), 2, _right.SensorCount > 2);
                }
            }
            else OuterGrid.RowDefinitions[2].Height = 0;
            // OuterGrid row 3 holds the area table and is shown only in pressure mode.
            if (LibGlobalSettings.Settings.IsPressurePresent)
            {
                OuterGrid.RowDefinitions[3].Height = GridLength.Auto;
                SensorNameL4.Text = _left.DeviceName;
                SensorNameR4.Text = _right?.DeviceName;
                if (_left.DeviceName != null)
                {
                    // TotalArea is scaled by 10000 for display, while zone areas are shown as
                    // stored.
                    Utilities.SetText(TotalAreaL, ((IDescriptionWithAreas)_left.Header).TotalArea * 10000, 3);
                    Utilities.SetText(FirstZoneAreaL, ((IDescriptionWithAreas)_left.Header).Zones[0].Area.Value, 3, _left.SensorCount > 1);
                    Utilities.SetText(SecondZoneAreaL, ((IDescriptionWithAreas)_left.Header).Zones[1].Area.Value, 3, _left.SensorCount > 1);
                    Utilities.SetText(ThirdZoneAreaL, ((IDescriptionWithAreas)_left.Header).Zones[2].Area.Value, 3, _left.SensorCount > 2);
                }
                if (_right?.DeviceName != null)
                {
                    Utilities.SetText(TotalAreaR, ((IDescriptionWithAreas)_right.Header).TotalArea * 10000, 3);
                    // Looking up the right area by the left zone name keeps each row on the same
                    // zone in both columns.
                    Utilities.SetText(FirstZoneAreaR, _right.GetAreaByName(((IDescriptionWithAreas)_left.Header).Zones[0].Name), 3, 
                        _right.SensorCount > 1);
                    Utilities.SetText(SecondZoneAreaR, _right.GetAreaByName(((IDescriptionWithAreas)_left.Header).Zones[1].Name), 3, _right.SensorCount > 1);
                    Utilities.SetText(ThirdZoneAreaR, _right.GetAreaByName(((IDescriptionWithAreas)_left.Header).Zones[2].Name), 3, _right.SensorCount > 2);
                }
            }
            else OuterGrid.RowDefinitions[3].Height = 0;
            // iOS gets every label in the outer grid, including those nested in layouts, set to
            // font size 13.
            if (App.IsIOS)
            {
                SetSize(OuterGrid);
            }
        }

        /// <summary>
        /// Returns true when there is no pressure data or no sensor on that side; otherwise only
        /// single-sensor devices show the value. For example, pressure mode with 3 sensors returns
        /// false.
        /// </summary>
        bool NeedShowValue(SingleStatistic side)
        {
            if (!LibGlobalSettings.Settings.IsPressurePresent || side == null) return true;
            return side.SensorCount == 1;
        }

        /// <summary>
        /// Walks the tree depth-first: labels get the font size and nested layouts are recursed
        /// into.
        /// </summary>
        void SetSize(Layout view)
        {
            foreach (var item in view.Children)
            {
                var label = item as Label;
                if (label != null)
                    label.FontSize = 13;
                var layout = item as Layout;
                if (layout != null)
                    SetSize(layout);
            }
        }

        /// <summary>
        /// Runs on every size change. Width &lt; Height is treated as portrait, and the layout is
        /// rebuilt from scratch each time so repeated rotations stay consistent.
        /// </summary>
        void OnPageSizeChanged(object sender, EventArgs args)
        {
            SetCaptions(); 
            SetupColumns(FirstGrid); 
            if (Width < Height)
            {
                // Portrait opens rows 9–12; rows 7–9 are then either collapsed or filled by the
                // moved cells.
                for (byte i = 9; i <= 12; i++)
                    FirstGrid.RowDefinitions[i].Height = new GridLength(0, GridUnitType.Auto);
                if (!ForceTimeIntegralCaption.IsVisible && !AverageLoadingRateCaption.IsVisible)
                {
                    // Row 9 was just set to Auto and is reset to 0 here when neither the
                    // loading-rate nor the FTI caption is visible.
                    for (byte i = 7; i <= 9; i++)
                        FirstGrid.RowDefinitions[i].Height = 0;
                }
                else
                {
                    // In portrait the sensor-name, loading-rate and FTI cells move into their own
                    // block at rows 7–9, columns 0–2, because columns 4 and 5 are collapsed by
                    // SetupColumns.
                    Grid.SetRow(SensorNameCaption2, 7);
                    Grid.SetColumn(SensorNameCaption2, 0);
                    Grid.SetRow(SensorNameL2, 8);
                    Grid.SetColumn(SensorNameL2, 0);
                    Grid.SetRow(SensorNameR2, 9);
                    Grid.SetColumn(SensorNameR2, 0);
                    Grid.SetRow(AverageLoadingRateCaption, 7);
                    Grid.SetColumn(AverageLoadingRateCaption, 1);
                    Grid.SetRow(AverageLoadingRateL, 8);
                    Grid.SetColumn(AverageLoadingRateL, 1);
                    Grid.SetRow(AverageLoadingRateR, 9);
                    Grid.SetColumn(AverageLoadingRateR, 1);
                    Grid.SetRow(ForceTimeIntegralCaption, 7);
                    Grid.SetColumn(ForceTimeIntegralCaption, 2);
                    Grid.SetRow(ForceTimeIntegralL, 8);
                    Grid.SetColumn(ForceTimeIntegralL, 2);
                    Grid.SetRow(ForceTimeIntegralR, 9);
                    Grid.SetColumn(ForceTimeIntegralR, 2);
                }
                // These layouts sit after the moved block in portrait; in landscape they move up
                // to rows 7 and 8.
                Grid.SetRow(FOIBLayout, 11);
                Grid.SetRow(ABLTLayout, 11);
                Grid.SetRow(CadenceLayout, 12); 
            }
            else
            {
                // The order matters: rows 7–9 are set to Auto first, and the second loop then sets
                // row 9 back to 0, leaving only rows 7–8 open.
                for (byte i = 7; i <= 9; i++)
                    FirstGrid.RowDefinitions[i].Height = new GridLength(0, GridUnitType.Auto);
                for (byte i = 9; i <= 12; i++)
                    FirstGrid.RowDefinitions[i].Height = 0;
                // In landscape the cells return to rows 3–5, in columns 4 and 5, which
                // SetupColumns widens to 100 and 80.
                Grid.SetRow(AverageLoadingRateCaption, 3);
                Grid.SetColumn(AverageLoadingRateCaption, 4);
                Grid.SetRow(AverageLoadingRateL, 4);
                Grid.SetColumn(AverageLoadingRateL, 4);
                Grid.SetRow(AverageLoadingRateR, 5);
                Grid.SetColumn(AverageLoadingRateR, 4);
                Grid.SetRow(ForceTimeIntegralCaption, 3);
                Grid.SetColumn(ForceTimeIntegralCaption, 5);
                Grid.SetRow(ForceTimeIntegralL, 4);
                Grid.SetColumn(ForceTimeIntegralL, 5);
                Grid.SetRow(ForceTimeIntegralR, 5);
                Grid.SetColumn(ForceTimeIntegralR, 5);
                Grid.SetRow(SensorNameCaption2, 3);
                Grid.SetColumn(SensorNameCaption2, 0);
                Grid.SetRow(SensorNameL2, 4);
                Grid.SetColumn(SensorNameL2, 0);
                Grid.SetRow(SensorNameR2, 5);
                Grid.SetColumn(SensorNameR2, 0);
                Grid.SetRow(FOIBLayout, 7);
                Grid.SetRow(ABLTLayout, 7);
                Grid.SetRow(CadenceLayout, 8);
            }
            // Forces a new layout pass so the changed rows, columns and cell positions take
            // effect.
            InvalidateMeasure(); 
        }

        /// <summary>
        /// Portrait hides columns 4 and 5 by giving them zero width; landscape gives them fixed
        /// widths for the moved loading-rate and FTI cells.
        /// </summary>
        void SetupColumns(Grid grid)
        {
            if (Width < Height)
            {
                grid.ColumnDefinitions[4].Width = new GridLength(0, GridUnitType.Absolute);
                grid.ColumnDefinitions[5].Width = new GridLength(0, GridUnitType.Absolute);
            }
            else
            {
                grid.ColumnDefinitions[4].Width = new GridLength(100, GridUnitType.Absolute);
                grid.ColumnDefinitions[5].Width = new GridLength(80, GridUnitType.Absolute);
            }
        }

        /// <summary>
        /// Called from the constructor and from every resize, so caption text tracks both
        /// orientation and settings.
        /// </summary>
        void SetCaptions()
        {
            // Only the portrait block shows the second sensor-name column, so in landscape those
            // cells are blanked.
            if (Width < Height)
            {
                SensorNameCaption2.Text = "Sensor name";
                SensorNameL2.Text = _left?.DeviceName;
                SensorNameR2.Text = _right?.DeviceName;
            }
            else
            {
                SensorNameCaption2.Text = "";
                SensorNameL2.Text = "";
                SensorNameR2.Text = "";
            }
            // In xBw mode the captions use body-weight multiples. The loading-rate caption still
            // follows pressure mode.
            if (LibGlobalSettings.Settings.ForceAsxBW)
            {
                AveragePeakForceCaption.Text = "Avg.Pf[xBw]";
                AverageLoadingRateCaption.Text = "Avg.Lr[xBw/s]    ";
                AverageLoadingRateCaption.IsVisible = !LibGlobalSettings.Settings.IsPressurePresent;
            }
            else
            {
                string temp;
                if(LibGlobalSettings.Settings.IsPressurePresent)
                {
                    temp = "Avg.PP";
                    AverageLoadingRateCaption.Text = "";
                    AverageLoadingRateCaption.IsVisible = false;
                }
                else
                {
                    temp = "Avg.Pf";
                    AverageLoadingRateCaption.Text = "Avg.Lr[N/s]    ";
                    AverageLoadingRateCaption.IsVisible = true;
                }
                // For example, with pressure absent and DataUnits printing as "N", the caption
                // reads "Avg.Pf [N]".
                AveragePeakForceCaption.Text = temp + " [" + LibGlobalSettings.Settings.DataUnits + "]";
            }
            // Same either-side rule as the FTI caption: it is hidden only when both sides return
            // false.
            AveragePeakForceCaption.IsVisible = NeedShowValue(_left) || NeedShowValue(_right); 
            BWUnits.Text = " " + LibGlobalSettings.Settings.Units.ToString();
        }
    }
}
