/*
 * Extends a Syncfusion chart trackball so that up to three instances, told apart by the count
 * passed to the constructor, can be dragged over a time chart. Each instance draws its own time
 * label and a grouped label box, and can optionally show a statistics block. Touch handlers store
 * the touch point in `my` and move the trackball at a fixed y. The library then calls
 * OnLabelsGenerated and DrawGroupedLabels. These rewrite the labels, group points by series name,
 * reorder them and size the box, and may recalculate statistics and post the current force point
 * index through MessagingCenter under "Index". Static fields such as cutTimestring, cutTimeint,
 * isFirst, FirstPointIndex and UseStatistic are shared by all instances, so one trackball's time,
 * drag ownership and range start feed the others. SetDeviceDescription supplies the descriptions,
 * totalStatistic and calculationOptions that the statistic path of OnLabelsGenerated reads.
 */
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Widget;
using CommonLib.Classes;
using CommonLib.Classes.Mathematics;
using CommonLib.Interfaces;
using Com.Syncfusion.Charts;
using loadpad.Helpers;
using loadpad.Plot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xamarin.Forms;
using Color = Android.Graphics.Color;
using Orientation = Android.Content.Res.Orientation;
using RectF = Android.Graphics.RectF;
using View = Android.Views.View;

namespace loadpad.Droid
{
    /// <summary>
    /// Trackball whose role depends on NumofChartTrackBall (1, 2 or 3) and on cutOption, which
    /// together decide which touches move it, whether it hides on release and how its labels are
    /// laid out.
    /// </summary>
    public class ChartTrackballBehaviorExt : ChartTrackballBehavior
    {
        #region Private menbers

        /// <summary>
        /// Set by MainInterface. A trackball with count 3 reads the point of its tb2 member to keep
        /// away from it, and "Index" messages are sent only while this is non-null.
        /// </summary>
        private XFormToAndroidValueChartTranslator ValueMaster;
        /// <summary>
        /// Time of the first point at the last label pass, refreshed only while DeniedToUpdate is
        /// false; exposed through TbTime.
        /// </summary>
        protected DateTime PosTime;

        /// <summary>
        /// While true, label passes keep PosTime fixed but still update positionIndex.
        /// </summary>
        public bool DeniedToUpdate;
        /// <summary>
        /// Fixed y given to base.Show and UpdateTrackballPosition, so the trackball sits at y 50
        /// whatever y the touch had.
        /// </summary>
        private const int STATISTICPOSITION = 50;
        /// <summary>
        /// The list kept by the last full label pass. Its first DataPointIndex is compared with the
        /// new list so that, without statistics, a pass on the same point skips the recomputation.
        /// </summary>
        private List<ChartPointInfo> ChartPointInfos;
        /// <summary>
        /// Switches the touch handlers to the grab-near-the-trackball mode, combines times across
        /// trackballs and fills LeftRight.
        /// </summary>
        public bool cutOption = false;
        /// <summary>
        /// Rebuilt on each statistic pass with the separate statistic lines that are also joined
        /// into the label text.
        /// </summary>
        private List<string> StList;
        /// <summary>
        /// First point info for which the label box was last shifted left; the shift is applied
        /// only while the first point differs from this one.
        /// </summary>
        private ChartPointInfo info = null;

        /// <summary>
        /// trackball time for CsvFile
        /// </summary>
        private static string cutTimestring;
        /// <summary>
        /// trackball index for CsvFile
        /// </summary>
        private static int cutTimeint;

        /// <summary>
        /// When true, myTime and trackballIndex are not refreshed from the current point; every
        /// touch handler resets it to false.
        /// </summary>
        public bool changeIndex;
        public bool useDateTimeLabel = false;
        /// <summary>
        /// OADate of the current point, refreshed by GetView and DrawGroupedLabels unless
        /// changeIndex is set.
        /// </summary>
        public double myTime;
        public double previosTime;
        public uint MesurmentArrayPoint;
        /// <summary>
        /// Data point of the first info in the last DrawGroupedLabels call; its time fills the axis
        /// label.
        /// </summary>
        SeriesClassModel SeriesModelObject;
        /// <summary>
        /// When true, the unchanged-point branch of OnLabelsGenerated leaves positionIndex and
        /// PosTime alone; touch down and full label passes reset it.
        /// </summary>
        public bool zoomChange;
        /// <summary>
        /// Shared by all instances: in cut mode it records which trackball owns the current drag.
        /// Trackball 1 moves while it is true, trackballs 2 and 3 while it is false.
        /// </summary>
        public static bool isFirst = true;
        /// <summary>
        /// Shared flag, set true when trackball 3 takes a touch and false when trackball 1 or 2
        /// does.
        /// </summary>
        public static bool isThird = false;
        /// <summary>
        /// Shared range start: trackball 1 stores its FrameTo here and trackball 2 widens its range
        /// to include it.
        /// </summary>
        public static int FirstPointIndex = 0;

        #endregion

        /// <summary>
        /// Screen coordinates held as floats.
        /// </summary>
        public struct IntChartPoint { public float X; public float Y; public IntChartPoint(float _x, float _y) { X = _x; Y = _y; } }

        public delegate void AccountStateHandler(string message);

        #region v3.3 rR
        /// <summary>
        /// Bold typeface given to every point label in the non-statistic layout.
        /// </summary>
        private readonly Android.Graphics.Typeface TbTextTpfc;

        protected float cLineHeight;
        /// <summary>
        /// Last touch point of this trackball. Its x anchors the label box, and other instances
        /// read it through ValueMaster.
        /// </summary>
        private IntChartPoint my;
        #endregion


        /// <summary>
        /// ForcePoint of the first point at the last update, -1 until then; sent in "Index"
        /// messages and returned by GetPositionIndex.
        /// </summary>
        protected int positionIndex = -1;
        protected IPdoHeader header;
        protected IDeviceDescription[] descriptions;
        /// <summary>
        /// Frame range and mode for Calculations.Calculate; the calculation runs again only when
        /// the computed frames differ from the ones stored here.
        /// </summary>
        private CalculationOptions calculationOptions;
        private TotalStatistic totalStatistic;

        /// <summary>
        /// Role of this instance: 1, 2 or 3 selects the touch, hide and label branches below.
        /// </summary>
        public int NumofChartTrackBall { get; private set; }
        /// <summary>
        /// Touch handlers ignore input while false; trackball 1 starts false, and the others start
        /// true.
        /// </summary>
        public bool IsVisible { get; private set; }
        /// <summary>
        /// Static, so turning statistics on or off for one trackball does so for all of them.
        /// </summary>
        public static bool UseStatistic { get; private set; }

        private readonly bool[] lr = new bool[] { true, true };
        /// <summary>
        /// DataPointIndex of the first point at the last label pass, kept while changeIndex is
        /// false.
        /// </summary>
        private int trackballIndex = -1;
        /// <summary>
        /// Recomputed on each full label pass: true unless some point has Area equal to 1.
        /// </summary>
        public bool badSegment = true;
        /// <summary>
        /// Point infos grouped by series name, meaning the label without its last two characters.
        /// It is cleared and refilled by DrawGroupedLabels, which keeps "Ave" series, and by
        /// OnLabelsGenerated, which drops them.
        /// </summary>
        public readonly Dictionary<string, List<ChartPointInfo>> ChartPointDictionary = new Dictionary<string, List<ChartPointInfo>>();

        /// <summary>
        /// Sets the label, line and marker styles and the WhiteSmoke background at alpha 190. A
        /// count of 1 starts hidden and any other count starts visible. Resetting the static
        /// UseStatistic here turns statistics off for every existing instance.
        /// </summary>
        public ChartTrackballBehaviorExt(int numofChartTrackBall)
        {
            TbTextTpfc = Android.Graphics.Typeface.DefaultFromStyle(Android.Graphics.TypefaceStyle.Bold);
            UseStatistic = false;
            LabelStyle.LabelFormat = "#.###";
            LineStyle.StrokeWidth = 5f;
            MarkerStyle.ShowMarker = true;
            NumofChartTrackBall = numofChartTrackBall;
            IsVisible = (numofChartTrackBall == 1) ? false : true;
            LabelDisplayMode = TrackballLabelDisplayMode.GroupAllPoints;
            var background = Color.WhiteSmoke;

            LabelStyle.StrokeColor = Color.Transparent;
            LabelStyle.BackgroundColor = Color.Argb(190, background.R, background.G, background.B);
        }

        #region Override members

        /// <summary>
        /// Stores the translator whose tb2 trackball and non-null state the touch and label code
        /// depend on.
        /// </summary>
        public void MainInterface(XFormToAndroidValueChartTranslator val)
        {
            ValueMaster = val;
        }

        #region v3.3 rR

        public DateTime TbTime { get { return PosTime; } }

        /// <summary>
        /// DataPointIndex of each point at the last label pass made while cutOption was on;
        /// replaced by a new array each time and null before the first such pass.
        /// </summary>
        public int[] LeftRight { get; private set; }

        /// <summary>
        /// Creates the statistic objects for a new header. calculationOptions gets one position per
        /// description, or zero when there are none, and starts in TillCurrent mode. A pass by
        /// trackball 2 switches the mode to ForRange, and only a new call here sets it back.
        /// </summary>
        public void SetDeviceDescription(IPdoHeader header)
        {
            this.header = header;
            descriptions = header.DeviceDescriptions;
            totalStatistic = new TotalStatistic(header);
            calculationOptions = new CalculationOptions(descriptions?.Length ?? 0)
            {
                HowToCalculate = CalculateBy.TillCurrent
            };
        }

        /// <summary>
        /// The screen x of a time (OADate) on the chart, or 0 when it lies outside the shown part.
        /// </summary>
        public float GetPreviousTime(double time)
        {
            // Example: with the clip running from x 100 to 500 and the time at x 300, the position
            // is 0.5 and 300 is returned; at x 600 it is 1.25 and 0 is returned.
            var position = AbsChartPosition(time);
            return position < 0 || position > 1 ? 0 : Chart.ValueToPoint(Chart.PrimaryAxis, time);
        }

        /// <summary>
        /// Where a time (OADate) lies in the shown part of the time axis: 0 at its left edge, 1 at
        /// its right edge.
        /// </summary>
        public double AbsChartPosition(double time)
        {
            var clip = Chart.SeriesClipRect;
            // Example: a time drawn at x 300 inside a clip from 100 to 500 gives (300 - 100) /
            // (500 - 100) = 0.5.
            return (Chart.ValueToPoint(Chart.PrimaryAxis, time) - clip.Left) / (clip.Right - clip.Left);
        }

        /// <summary>
        /// Redraws at the stored x so the label switches layout at once. The y of 10 does not reach
        /// the normal path of Show, which always passes STATISTICPOSITION.
        /// </summary>
        public void UseStatisticTrackBall(bool useStatisticLabel)
        {
            UseStatistic = useStatisticLabel;
            Show(my.X, 10);
        }

        /// <summary>
        /// Clamps x to the chart and shows the trackball at the fixed y. If that throws, it hides
        /// the trackball and retries on the UI thread with the stored y.
        /// </summary>
        public override void Show(float x, float y)
        {
            try
            {
                // Touches left of the plot area, over the axis labels, are ignored.
                if (x < Chart.SeriesClipRect.Left)
                {
                    return;
                }
                int width = (int)this.Chart.Width;
                int h = (int)this.Chart.Height;
                if (x > width)
                {
                    x = width;
                }

                if (x < 0)
                {
                    x = 10;
                }
                // Keeps the stored y inside the chart, because only the fallback call below uses
                // it.
                if (my.Y > h)
                {
                    my.Y = 10;
                }

                base.Show(x, STATISTICPOSITION);
            }
            catch (Exception e)
            {
                App.Logger.WriteDebugLog("Exception in ChartTrackballBehaviorExt.Show 1", false);
                try
                {
                    // Hides first so that the retry on the main thread draws from a clean state.
                    Hide();
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    base.Show(x, my.Y);
                                });
                }
                catch (Exception e1)
                {
                    App.Logger.WriteDebugLog("Exception in ChartTrackballBehaviorExt.Show 2", false);
                }
            }
        }

        /// <summary>
        /// Lets callers set the point used to anchor the label box and, through Show, the redraw
        /// position.
        /// </summary>
        public void SetPoint(float x, float y)
        {
            my.X = x;
            my.Y = y;
        }

        public IntChartPoint GetPoint()
        {
            return new IntChartPoint(my.X, my.Y);
        }

        #endregion

        /// <summary>
        /// The empty override keeps the base long-press handling from running.
        /// </summary>
        protected override void OnLongPress(float x, float y)
        {
        }

        /// <summary>
        /// Regroups the points by series name, places the label box next to the stored touch x and
        /// draws the time label. It then styles and sizes the box for the statistic or plain
        /// layout, reorders the points in place and lets the base draw them. Requires at least one
        /// point info, because index 0 is read without a check.
        /// </summary>
        protected override void DrawGroupedLabels(Canvas canvas, List<ChartPointInfo> chartPointInfos, RectF rectF)
        {
            SeriesModelObject = chartPointInfos [0].ChartDataPoint as SeriesClassModel;

            float rectWidth = rectF.Right - rectF.Left;
            // Unlike OnLabelsGenerated, this grouping keeps "Ave" series, so every point lands in
            // some group.
            ChartPointDictionary.Clear();

            for (int indx = 0; indx < chartPointInfos.Count; indx++)
            {
                string name = GetSeriesName(chartPointInfos [indx].Series.Label);
                if (!this.ChartPointDictionary.ContainsKey(name))
                    this.ChartPointDictionary.Add(name, new List<ChartPointInfo>());

                this.ChartPointDictionary [name].Add(chartPointInfos [indx]);
            }

            float rectRight = Chart.SeriesClipRect.Right;
            float rectLeft = Chart.SeriesClipRect.Left;
            float rectAfter = rectF.Left;

            var diff = rectRight - rectLeft;
            float moveLeft = 0;
            // When the box's left edge is past half the plot width, the box moves left by 51 dp
            // once per new first point. Example: with a clip from 100 to 900, the width is 800, so
            // a box left of 450 is greater than 400 and shifts by 102 px at density 2.
            if (rectAfter > diff / 2 && info != chartPointInfos[0])
            {
                moveLeft = 51 * Utilities.DisplayDensity;
                info = chartPointInfos[0];
            }

            // Keeps myTime on the drawn point unless changeIndex holds it fixed.
            if (!changeIndex)
                this.myTime = SeriesModelObject.TimeValueInt.ToOADate();

            // Example: with a box width of 200, my.X of 600 and a shift of 102, the box runs from
            // 498 to 498 + 200 + 100 - 102 = 696.
            if (NumofChartTrackBall == 1)
            {
                rectF.Left = my.X-moveLeft;
                rectF.Right = rectF.Left + rectWidth+100 - moveLeft;
                string time = SeriesModelObject.TimeValueInt.ToString("HH:mm:ss:fff");
                // Saved in static fields so that the other trackballs can show the span between
                // their time and this one.
                cutTimestring = time;

                cutTimeint = chartPointInfos[0].DataPointIndex;

                // Centres the time over the box, except with statistics and no shift, where the
                // time starts at the box's left edge.
                if (!UseStatistic || (moveLeft > 0))
                    DrawAxisLabel(canvas, Chart.PrimaryAxis, time, rectF.Left + (rectF.Right - rectF.Left) / 2, 10);
                else
                    DrawAxisLabel(canvas, Chart.PrimaryAxis, time, rectF.Left, 10);
            }
            else
            {
                // In cut mode the second trackball regenerates its labels and statistics on every
                // draw rather than waiting for the library.
                if (cutOption && NumofChartTrackBall == 2)
                {
                    OnLabelsGenerated(chartPointInfos);
                }

                rectF.Left = my.X - moveLeft;
                rectF.Right = rectF.Left + rectWidth + 100 - moveLeft;
                string time = SeriesModelObject.TimeValueInt.ToString("HH:mm:ss:fff");

                // Puts the earlier point first. Example: if the first trackball was at index 40
                // and this one is at 75, the label reads the time at 40, a new line, "- ", then
                // the time at 75.
                if (cutTimestring != null)
                {
                    if (cutTimeint < chartPointInfos[0].DataPointIndex)
                        time = cutTimestring + "\n- " + time;
                    else
                        time = time + "\n- " + cutTimestring;
                }

                if (!UseStatistic || (moveLeft > 0))
                    DrawAxisLabel(canvas, Chart.PrimaryAxis, time, rectF.Left + (rectF.Right - rectF.Left) / 2, 10);
                else
                    DrawAxisLabel(canvas, Chart.PrimaryAxis, time, rectF.Left, 10);
            }


            // Statistic layout: the top is fixed at 150, and the bottom and the first label's top
            // margin depend on whether acceleration values exist, on the number of groups and on
            // the cut mode.
            if (UseStatistic)
            {
                rectF.Top = 150;

                if (!cutOption || NumofChartTrackBall != 2)
                {
                    if (FileListClass.FLC.AccValues != null && FileListClass.FLC.AccValues.Count > 0)
                    {
                        if (ChartPointDictionary.Count != 1)
                        {
                            rectF.Bottom = 700;
                        }
                        else
                        {
                            rectF.Bottom = 500;
                        }
                        chartPointInfos[0].LabelStyle.MarginTop = 130;
                    }
                    else
                    {
                        if (ChartPointDictionary.Count != 1)
                        {
                            rectF.Bottom = 500;
                            chartPointInfos[0].LabelStyle.MarginTop = 110;
                        }
                        else
                        {
                            rectF.Bottom = 350;
                            chartPointInfos[0].LabelStyle.MarginTop = 80;
                        }
                    }
                }
                else
                {
                    rectF.Bottom = 350;
                    chartPointInfos[0].LabelStyle.MarginTop = 55;
                }

                // The box becomes 300 px wide and is then moved 50 px left, so it spans Left - 50
                // to Left + 250.
                rectF.Right = rectF.Left + 300;

                rectF.Left -= 50;

                var background = Color.WhiteSmoke;
                foreach (ChartPointInfo v in chartPointInfos)
                {
                    // A translucent aquamarine background marks statistic labels, both on each
                    // point and on the behavior's own style.
                    v.LabelStyle.BackgroundColor = Color.Argb(150, Color.Aquamarine.R, Color.Aquamarine.G, Color.Aquamarine.B);
                }
                LabelStyle.BackgroundColor = Color.Argb(150, Color.Aquamarine.R, Color.Aquamarine.G, Color.Aquamarine.B);
            }
            else
            {
                // Plain layout: the WhiteSmoke background at alpha 190 from the constructor is
                // restored, since the statistic layout may have replaced it.
                var background = Color.WhiteSmoke;
                LabelStyle.BackgroundColor = Color.Argb(190, background.R, background.G, background.B);
                foreach (ChartPointInfo v in chartPointInfos)
                {
                    v.LabelStyle.BackgroundColor = Color.Argb(190, background.R, background.G, background.B);
                }

                // Each point adds 58 px below a top of 95. Example: 5 points end at 95 + 290 =
                // 385, and 12 or more use a fixed bottom of 700.
                rectF.Top = 95;
                if (chartPointInfos.Count < 12)
                    rectF.Bottom = rectF.Top + 58 * chartPointInfos.Count;
                else
                    rectF.Bottom = 700;

                #region v3.3 rR

                // Trackballs 2 and 3 get 15 dp of extra width for the combined time label.
                float lp = (NumofChartTrackBall == 1) ? 0 : Utilities.DisplayDensity * 15;

                rectF.Left = my.X - moveLeft;
                // This re-anchors the box at the stored x and replaces the width set above with a
                // fixed 205 px plus lp.
                rectF.Right = rectF.Left + 105 + 100 + lp;

                for (int iind = 0; iind < chartPointInfos.Count; iind++)
                {
                    // The top margin grows by 150 in landscape and by 130 otherwise.
                    if (Orientation.Landscape != Resources.System.Configuration.Orientation)
                        chartPointInfos [iind].LabelStyle.MarginTop += 130;
                    else chartPointInfos [iind].LabelStyle.MarginTop += 150;

                    Color color = chartPointInfos [iind].Color;
                    // Each channel is lowered by a tenth of itself for contrast. Example: red 200
                    // becomes 200 - 20 = 180.
                    chartPointInfos [iind].LabelStyle.TextColor = Color.Argb(255, (byte)(color.R - (byte)(color.R / 10)), (byte)(color.G - (byte)(color.G / 10)), (byte)(color.B - (byte)(color.B / 10)));
                    chartPointInfos [iind].LabelStyle.Typeface = TbTextTpfc;
                    chartPointInfos [iind].LabelStyle.TextSize = 14;
                }

                #endregion
            }

            // The second OrderBy re-sorts the whole set by the position of "Ave", putting names
            // where "Ave" sits later first and names without it last. LINQ sorting is stable, so
            // the earlier "-R" order survives among names with equal "Ave" positions.
            var chInfos = ChartPointDictionary.OrderBy(Key => Key.Key.IndexOf("-R")).OrderByDescending(Key => Key.Key.IndexOf("Ave")).ToList();
            int chartPointInfosIndex = 0;

            foreach (var item in chInfos)
            {
                // Within a group the points are ordered by Area, and the shared list is
                // overwritten slot by slot. Every point belongs to one group here, so every slot
                // is rewritten.
                List<ChartPointInfo> sortedItems = item.Value.OrderBy(area => ((area.ChartDataPoint as SeriesClassModel).Area)).ToList();
                for (int i = 0; i < item.Value.Count; i++)
                {
                    chartPointInfos [chartPointInfosIndex] = sortedItems [i];
                    chartPointInfosIndex++;
                }
            }

            // In cut mode the first trackball draws only its time label; its point labels are left
            // out.
            if (cutOption)
            {
                if (NumofChartTrackBall != 1)
                    base.DrawGroupedLabels(canvas, chartPointInfos, rectF);
            }
            else
                base.DrawGroupedLabels(canvas, chartPointInfos, rectF);
        }

        /// <summary>
        /// Keeps myTime in step with each point view the library builds, unless changeIndex holds
        /// it.
        /// </summary>
        protected override View GetView(ChartSeries series, object data, int index)
        {
            var item = data as SeriesClassModel;
            if (!changeIndex)
                myTime = item.TimeValueInt.ToOADate();
            return base.GetView(series, data, index);
        }

        /// <summary>
        /// Lets other code force the layout pass that the library otherwise runs itself.
        /// </summary>
        public void UpdateLayout()
        {
            OnLayoutUpdated();
        }

        protected override void OnLayoutUpdated()
        {
            base.OnLayoutUpdated();
        }
        /// <summary>
        /// Decides whether this touch moves this trackball. Without cut mode, trackball 1 always
        /// jumps to the touch. In cut mode a trackball takes the touch only when it lands near it,
        /// and the shared isFirst flag records the owner for OnTouchMove.
        /// </summary>
        protected override void OnTouchDown(float x, float y)
        {
            if (IsVisible)
            {
                // Touches left of the plot area are ignored, as in Show.
                if (x < Chart.SeriesClipRect.Left)
                {
                    return;
                }

                changeIndex = false;
                zoomChange = false;
                if (NumofChartTrackBall == 1 && cutOption == false)
                {
                    my.X = x;
                    my.Y = y;
                    isFirst = true;

                    Show(x, y);
                    base.OnTouchDown(x, y);
                }

                if (NumofChartTrackBall == 1 && cutOption == true)
                {
                    // Trackball 1 in cut mode takes the touch only within 40 dp of its current x;
                    // the result also tells the other trackballs that they do not own the drag.
                    isFirst = Math.Abs(my.X - x) < 40 * Utilities.DisplayDensity;

                    if (isFirst)
                    {
                        var width = (int)this.Chart.Width;
                        my.X = x;
                        my.Y = y;
                        isThird = false;
                        Show(x, y);
                        base.OnTouchDown(x, y);
                        return;
                    }
                }
                else if (NumofChartTrackBall == 2)
                {
                    // Example at density 2: 40 dp is 80 px. A touch 30 px away sets isFirst false
                    // but fails the raw 20 px test, so the trackball does not jump now, but
                    // OnTouchMove still drags it.
                    double delta = Math.Abs(my.X - x);

                    if (cutOption)
                    {
                        if (delta < 40 * Utilities.DisplayDensity)
                        {
                            isFirst = false;
                        }
                        else
                        {
                            isFirst = true;
                        }
                    }

                    if ((isFirst == false) && cutOption && (delta < 20))
                    {
                        my.X = x;
                        my.Y = y;
                        isThird = false;
                        Show(x, y);
                        base.OnTouchDown(x, y);
                        return;
                    }
                }
                else if (NumofChartTrackBall == 3)
                {
                    // Same rule as trackball 2, except that isFirst becomes true only when the
                    // touch is also more than 20 px from tb2's point, so a touch near tb2 keeps
                    // the previous owner.
                    double delta = Math.Abs(my.X - x);

                    if (cutOption)
                    {
                        if (delta < 40 * Utilities.DisplayDensity)
                        {
                            isFirst = false;
                        }
                        else
                        {
                            if (Math.Abs(ValueMaster.tb2.my.X - x) > 20)
                                isFirst = true;
                        }
                    }

                    if ((isFirst == false) && cutOption && (delta < 20))
                    {
                        my.X = x;
                        my.Y = y;
                        isThird = true;
                        Show(x, y);
                        base.OnTouchDown(x, y);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Turns touch handling for this trackball on or off.
        /// </summary>
        public void SetVisibility(bool vis)
        {
            IsVisible = vis;
        }

        /// <summary>
        /// Trackballs 2 and 3 hide on release outside cut mode, while trackball 1 stays shown; in
        /// cut mode all of them stay.
        /// </summary>
        protected override void OnTouchUp(float x, float y)
        {
            if (IsVisible)
            {
                changeIndex = false;
                base.OnTouchUp(x, y);
                if (NumofChartTrackBall == 2 && !cutOption)
                    Hide();

                if ((NumofChartTrackBall == 3 && !cutOption))
                    Hide();
            }
        }       

        /// <summary>
        /// Drags only the trackball that owns the drag according to isFirst. Trackball 3 also
        /// refuses positions within 20 px of tb2. The base handler runs even while this trackball
        /// is hidden, and any error is logged.
        /// </summary>
        protected override void OnTouchMove(float x, float y)
        {
            try
            {
                if (IsVisible)
                {
                    if (x < Chart.SeriesClipRect.Left)
                    {
                        return;
                    }
                    changeIndex = false;
                    if (NumofChartTrackBall == 1 && isFirst && cutOption)
                    {
                        my.X = x;
                        my.Y = y;

                        UpdateTrackballPosition(x, STATISTICPOSITION);
                    }
                    else if (NumofChartTrackBall == 2 && !isFirst && cutOption)
                    {
                        my.X = x;
                        my.Y = y;

                        UpdateTrackballPosition(x, STATISTICPOSITION);
                    }
                    else if (NumofChartTrackBall == 3 && !isFirst && cutOption && Math.Abs(ValueMaster.tb2.my.X - x) > 20)
                    {
                        my.X = x;
                        my.Y = y;
                        UpdateTrackballPosition(x, STATISTICPOSITION);
                    }
                    // Outside cut mode, trackball 1 follows every move.
                    if (NumofChartTrackBall == 1 && cutOption == false)
                    {
                        my.X = x;
                        my.Y = y;
                        UpdateTrackballPosition(x, STATISTICPOSITION);
                    }
                }

                base.OnTouchMove(x, y);
            }
            catch (Exception e)
            {
                App.Logger.WriteDebugLog("OnTouchMove error",e, false);
            }
        }

        /// <summary>
        /// Every axis label is drawn at y 10, whatever y the caller passes.
        /// </summary>
        protected override void DrawAxisLabel(Canvas canvas, ChartAxis axis, string label, float x, float y)
        {
           
            base.DrawAxisLabel(canvas, axis, label, x, 10);
        }

        /// <summary>
        /// Runs the base touch-down directly, skipping the visibility, position and ownership
        /// checks above.
        /// </summary>
        public void Touch(float x, float y)
        {
            base.OnTouchDown(x, y);
        }

        #endregion

        /// <summary>
        /// Rewrites point labels with units and then decides whether the point changed. On a change
        /// it regroups the points, posts the index, recalculates statistics over the trackball's
        /// frame range, looks up the acceleration sample and builds the statistic text. The
        /// unchanged branch only refreshes LeftRight, positionIndex and the "Index" message. Each
        /// branch ends by handing the list to the base.
        /// </summary>
        protected override void OnLabelsGenerated(List<ChartPointInfo> chartPointInfos)
        {
            // Example: 12.34 gives "12.3" and 0.5 gives ".5", because the "#" format has no
            // leading zero.
            string CheckForInfinity(double val)
            {
                return MathHelper.IsEqual(val, LibConsts.MyInfinity) ? "--" : val.ToString("#.0");
            }

            #region Original
            useDateTimeLabel = true;

            if (chartPointInfos.Count > 0)
            {
                LabelDisplayMode = TrackballLabelDisplayMode.GroupAllPoints;

                string units = LibGlobalSettings.Settings.DataUnits;
                foreach (var i in chartPointInfos)
                {
                    units = LibGlobalSettings.Settings.DataUnits;
                    // Relabels only points with nonzero Area whose label does not already contain
                    // the units. Example: with FractionForces on, "12.3456" becomes "12.346"
                    // followed by the units, and any negative value shows as -1 with the chosen
                    // digits.
                    if (((i.ChartDataPoint as SeriesClassModel).Area != 0) && (i.Label.IndexOf(units) == -1))
                    {
                        int fractionDigits = LibGlobalSettings.Settings.FractionForces ? 3 : 1;

                        // A label that does not parse leaves val at 0.
                        double.TryParse(i.Label, out double val);
                        if (val < 0)
                            val = -1;
                        foreach (var desc in descriptions)
                            if (i.Series.Label.Contains(desc.DeviceName))
                            {
                                // Points of a series whose device has sensor type 222 get a blank
                                // unit instead of the data units.
                                if ((desc as IDescriptionWithAreas).SensorType == 222)
                                    units = " ";
                            }

                        i.Label = val.ToString("F0" + fractionDigits) + " " + units;
                    }
                    i.LabelStyle.StrokeWidth = 0;
                }
                // Markers are hidden once labels have been generated.
                MarkerStyle.ShowMarker = false;
                MarkerStyle.StrokeWidth = 0;
            }

            // A full pass runs when statistics are on, on the first call, or when the first
            // point's index changed. Example: without statistics, a previous first index of 120
            // and a new one of 120 take the short branch below.
            if (UseStatistic || ((ChartPointInfos == null) || ((ChartPointInfos != null) && (chartPointInfos.Count > 0) && (ChartPointInfos[0].DataPointIndex != chartPointInfos[0].DataPointIndex))))
            {
                ChartPointInfos = chartPointInfos;
                // "Ave" series are left out of this grouping, so they take no part in the
                // reordering further down.
                ChartPointDictionary.Clear();

                for (int k = 0; k < chartPointInfos.Count; k++)
                {
                    string name = GetSeriesName(chartPointInfos[k].Series.Label);
                    if (name.IndexOf("Ave") == -1)
                    {
                        if (!this.ChartPointDictionary.ContainsKey(name))
                            this.ChartPointDictionary.Add(name, new List<ChartPointInfo>());

                        this.ChartPointDictionary[name].Add(chartPointInfos[k]);
                    }
                }

                try
                {

                    int indexSteps = -1;
                    int indexLastSteps = -1;
                    int lastFrame = 0;
                    int firstFrame = 0;
                    AccelerationValue accValue;
                    accValue = new AccelerationValue();

                    #region UpdateStatistic

                    // Every iteration reads the first point, so the result equals a single read of
                    // it.
                    if (chartPointInfos.Count > 0)
                        foreach (var item in chartPointInfos)
                        {
                            positionIndex = (int)(chartPointInfos[0].ChartDataPoint as SeriesClassModel).ForcePoint;
                            if (!DeniedToUpdate)
                                PosTime = (chartPointInfos[0].ChartDataPoint as SeriesClassModel).TimeValueInt;
                        }

                    // The message carries the force point index and this trackball's number; it is
                    // sent only when ValueMaster is set.
                    object[] args = new object[2];
                    args[0] = positionIndex;
                    args[1] = NumofChartTrackBall;
                    if (ValueMaster != null)
                        MessagingCenter.Send<ChartTrackballBehaviorExt, object[]>(this, "Index", args);

                    if (!changeIndex)
                    {
                        if (chartPointInfos.Count > 0)
                            trackballIndex = chartPointInfos [0].DataPointIndex;
                    }
                    zoomChange = false;

                    // The first and last devices supply the left and right data lists. With only
                    // one device both are the same list, and the right side is dropped.
                    var firstList = FileListClass.FLC.GetDataList(descriptions.First().DeviceName);
                    var lastList = FileListClass.FLC.GetDataList(descriptions.Last().DeviceName);
                    if (lastList == firstList)
                        lastList = null;

                    if (FileListClass.FLC.TotalCount > 0)
                    {
                        #region calculate average contact time

                        if (UseStatistic && chartPointInfos.Count > 0)
                        {
                            ChartPointInfo cleft = null;
                            ChartPointInfo cright = null;

                            // The loop keeps overwriting both variables, so both end on the last
                            // point whose Area is positive.
                            foreach (var pointInfo in chartPointInfos)
                            {
                                var data = pointInfo.ChartDataPoint as SeriesClassModel;
                                if ((data != null) && (data.Area > 0))
                                {
                                    cleft = pointInfo;
                                    cright = pointInfo;
                                }
                            }

                            if ((firstList != null) && (firstList.Count > 0) && (cleft != null))
                            {
                                SeriesClassModel firstData = cleft.ChartDataPoint as SeriesClassModel;
                                // The frame is the point's ForcePoint, clamped to the last row of
                                // the list; indexSteps is 0 when there is no list or point.
                                if ((firstData != null) && ((int)firstData.ForcePoint < firstList.Count))
                                {
                                    firstFrame = (int)firstData.ForcePoint;
                                }
                                else
                                {
                                    firstFrame = firstList.Count - 1;
                                }

                                indexSteps = firstList.GetStepNumber(firstFrame);
                            }
                            else
                            {
                                indexSteps = 0;
                            }

                            if ((lastList != null) && (lastList.Count > 0) && (cright != null))
                            {
                                SeriesClassModel lastData = cright.ChartDataPoint as SeriesClassModel;
                                if ((lastData != null) && ((int)lastData.ForcePoint < lastList.Count))
                                {
                                    lastFrame = (int)lastData.ForcePoint;
                                }
                                else
                                {
                                    lastFrame = lastList.Count - 1;
                                }

                                indexLastSteps = lastList.GetStepNumber(lastFrame);
                            }
                            else
                            {
                                indexLastSteps = 0;
                            }

                            // Statistics are recalculated only when the frames moved. Trackball 1
                            // uses the range from its lower to its higher frame and publishes the
                            // end in FirstPointIndex. Trackball 2 switches to ForRange and spans
                            // its frames and FirstPointIndex. Example: with trackball 1 at frame
                            // 300 and trackball 2 at 120, the range is 120 to 301.
                            if ((calculationOptions.FrameFrom != firstFrame) || (calculationOptions.FrameTo != lastFrame))
                            {
                                if (NumofChartTrackBall == 1)
                                {
                                    calculationOptions.FrameFrom = Math.Min(firstFrame, lastFrame);
                                    calculationOptions.FrameTo = Math.Max(firstFrame, lastFrame);

                                    FirstPointIndex = calculationOptions.FrameTo;
                                }
                                else if (NumofChartTrackBall == 2)
                                {
                                    calculationOptions.HowToCalculate = CalculateBy.ForRange;
                                    calculationOptions.FrameFrom = Math.Min(Math.Min(firstFrame, lastFrame), FirstPointIndex);
                                    calculationOptions.FrameTo = Math.Max(Math.Max(firstFrame, lastFrame), FirstPointIndex) + 1;
                                }

                                // Count 3 changes no range here but still sets each position's
                                // current frame to the existing FrameTo and runs the calculation.
                                for (var indx = 0; indx < calculationOptions.Positions.Length; indx++)
                                    calculationOptions.Positions[indx].CurFrame = calculationOptions.FrameTo;

                                Calculations.Calculate(FileListClass.FLC, totalStatistic, calculationOptions);

                            }

                            // Finds the acceleration sample at the time of the current data row.
                            // The start index is estimated from the two sampling rates, and the
                            // search then walks forward or backward to the sample just before that
                            // time.
                            if (FileListClass.FLC.AccValues.Count > 0)
                            {

                                try
                                {
                                    if ((cright != null) || (cleft != null))
                                    {
                                        ChartPointInfo pointInfo = cleft;
                                        if (cleft == null)
                                            pointInfo = cright;

                                        IDataList res = FileListClass.FLC.GetLongerDataList();
                                        int curRow = -1;
                                        SeriesClassModel data = pointInfo.ChartDataPoint as SeriesClassModel;
                                        if (data != null)
                                        {
                                            // curRow is the point's ForcePoint when that is at
                                            // most the row count, then clamped to the last row.
                                            if (data.ForcePoint <= res.Count)
                                            {
                                                curRow = (int)data.ForcePoint;
                                            }
                                        }

                                        if (curRow == -1 || curRow >= res.Count)
                                        {
                                            curRow = res.Count - 1;
                                        }


                                        double timeCoord = res[curRow].CurrentTime;

                                        // dt is the mean of two acceleration intervals and df one
                                        // force interval. Example: with df 0.01, dt 0.005 and row
                                        // 100, the estimate is 100 * 0.01 / 0.005 = 200.
                                        double dt = (FileListClass.FLC.AccValues[2].time - FileListClass.FLC.AccValues[1].time + FileListClass.FLC.AccValues[3].time - FileListClass.FLC.AccValues[2].time) / 2.0;
                                        double df = firstList[2].CurrentTime - firstList[1].CurrentTime;
                                        int tempIter = Convert.ToInt32(curRow * df / dt);
                                        // If the walk runs past either end of AccValues, the
                                        // exception is logged by the catch below and accValue
                                        // keeps its default.
                                        if (FileListClass.FLC.AccValues[tempIter + 1].time < timeCoord)
                                        {
                                            for (int s = tempIter; true; s++)
                                            {
                                                if (FileListClass.FLC.AccValues[s + 1].time > timeCoord)
                                                {
                                                    accValue = FileListClass.FLC.AccValues[s];
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            for (int f = tempIter; true; f--)
                                            {
                                                if (FileListClass.FLC.AccValues[f].time < timeCoord)
                                                {
                                                    accValue = FileListClass.FLC.AccValues[f];
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    App.Logger.WriteDebugLog("OnLabelsGenerated error", e, false);
                                }
                            }
                        }

                        #endregion

                        // The statistic text goes on the first visible point only and every other
                        // point is hidden. The left side uses the first statistic and the right
                        // side uses the last, with right set to null when only one exists.
                        if (UseStatistic && (totalStatistic != null))
                        {
                            StList = new List<string>();
                            if (chartPointInfos.Count > 0)
                            {
                                bool runOnce = false;

                                SingleStatistic leftStatistic = totalStatistic.Statistics.First();
                                SingleStatistic rightStatistic = totalStatistic.Statistics.Last();

                                if (rightStatistic == leftStatistic)
                                    rightStatistic = null;

                                for (int z = 0; z < chartPointInfos.Count; z++)
                                {
                                    if (chartPointInfos[z].IsVisible && !runOnce)
                                    {
                                        runOnce = true;

                                        StringBuilder TrackBallStatistic = new StringBuilder();

                                        int insoleCount = FileListClass.FLC.InsoleDataDictionary.Count;
                                        // One or two insoles: step and contact time lines, left
                                        // out for trackball 2 in cut mode. Then either FTI, FOIB
                                        // and ABLT, or, when pressure is present, PTI for
                                        // single-sensor sides.
                                        if ((insoleCount > 0) && (insoleCount <= 2))
                                        {

                                            if (!cutOption || (NumofChartTrackBall != 2))
                                            {
                                                if (indexSteps > 0)
                                                    TrackBallStatistic.Append("L St " + leftStatistic.CurrentStepNumber + " Ct:" + leftStatistic.AverageContactTime.ToString("#") + " ms\n");
                                                else
                                                    TrackBallStatistic.Append("L St -- Ct:--ms\n");

                                                StList.Add(TrackBallStatistic.ToString());
                                                if (indexLastSteps > 0)
                                                {
                                                    TrackBallStatistic.Append("R St " + rightStatistic.CurrentStepNumber + " Ct: " + rightStatistic.AverageContactTime.ToString("#") + " ms\n");
                                                    StList.Add("R St " + rightStatistic.CurrentStepNumber + " Ct: " + rightStatistic.AverageContactTime.ToString("#") + " ms\n");
                                                }
                                                else if (rightStatistic != null)
                                                {
                                                    TrackBallStatistic.Append("R St -- Ct:--ms\n");
                                                    StList.Add("R St -- Ct:--ms\n");
                                                }
                                            }

                                            if (!LibGlobalSettings.Settings.IsPressurePresent)
                                            {
                                                if (leftStatistic != null)
                                                {
                                                    StList.Add("\t\n L FTI " + CheckForInfinity(leftStatistic.ForceTimeIntegral) + " Ns \t\n");
                                                }
                                                if (rightStatistic != null)
                                                {
                                                    StList.Add("R FTI " + CheckForInfinity(rightStatistic.ForceTimeIntegral) + " Ns \t \n");
                                                }

                                                if (leftStatistic != null)
                                                {
                                                    TrackBallStatistic.Append("\t\n L FTI " + CheckForInfinity(leftStatistic.ForceTimeIntegral) + " Ns \t\n");
                                                }
                                                if (rightStatistic != null)
                                                {
                                                    TrackBallStatistic.Append("R FTI " + CheckForInfinity(rightStatistic.ForceTimeIntegral) + " Ns \t \n");
                                                }
                                                // FOIB is added only when App.Pad is false, as a
                                                // value when finite and as "--" otherwise.
                                                if (!App.Pad)
                                                {
                                                    if (MathHelper.IsNotInfinity(totalStatistic.Foib))
                                                    {
                                                        TrackBallStatistic.Append("\t\nFOIB " + totalStatistic.FoibString + "\t");
                                                        StList.Add("\t\nFOIB " + totalStatistic.FoibString + "\t");
                                                    }
                                                    else
                                                    {
                                                        TrackBallStatistic.Append("\t\nFOIB  = --\t");
                                                        StList.Add("\t\nFOIB  = --\t");
                                                    }
                                                }

                                                if (MathHelper.IsNotInfinity(totalStatistic.Ablt))
                                                {
                                                    TrackBallStatistic.Append("\nABLT " + totalStatistic.Ablt.ToString("F01") + " N\t");
                                                    StList.Add("\nABLT " + totalStatistic.Ablt.ToString("F01") + " N\t");
                                                }
                                                else
                                                {
                                                    TrackBallStatistic.Append("\nABLT  = --\t");
                                                    StList.Add("\nABLT  = --\t");
                                                }
                                            }
                                            else
                                            {
                                                if ((leftStatistic != null) && (leftStatistic.SensorCount == 1))
                                                {
                                                    // PTI is FTI divided by the header's TotalArea and
                                                    // by 1000. Example: 500 / 0.02 / 1000 = 25.
                                                    TrackBallStatistic.Append("\t\n L PTI " + CheckForInfinity(leftStatistic.ForceTimeIntegral / ((IDescriptionWithAreas)leftStatistic.Header).TotalArea / 1000d) + " kPa*s \t\n");
                                                }
                                                if ((rightStatistic != null) && (rightStatistic.SensorCount == 1))
                                                {
                                                    TrackBallStatistic.Append("R PTI " + CheckForInfinity(rightStatistic.ForceTimeIntegral / ((IDescriptionWithAreas)rightStatistic.Header).TotalArea / 1000d) + " kPa*s \t \n");
                                                }
                                            }
                                        }
                                        else if (insoleCount > 2)
                                        {
                                            // More than two insoles: one block per statistic.
                                            // Landscape uses the last character of the device name
                                            // followed by " St"; portrait puts the full name on
                                            // its own line.
                                            bool isLandscape = (Orientation.Landscape == Resources.System.Configuration.Orientation);
                                            foreach (var singleStatistic in totalStatistic.Statistics)
                                            {
                                                string endDeviceName = singleStatistic.DeviceName.Substring(singleStatistic.DeviceName.Length - 1, 1);
                                                TrackBallStatistic.Append((isLandscape ? "" : "\n") + (isLandscape ? endDeviceName + " St" : singleStatistic.DeviceName + "\n St ") + singleStatistic.CurrentStepNumber + " Ct:" + CheckForInfinity(singleStatistic.AverageContactTime) + " ms\n");

                                                if (!LibGlobalSettings.Settings.IsPressurePresent)
                                                {
                                                    TrackBallStatistic.Append("\t FTI " + CheckForInfinity(singleStatistic.ForceTimeIntegral) + " Ns \t\n");
                                                }
                                                else if (singleStatistic.SensorCount == 1)
                                                {
                                                    TrackBallStatistic.Append("\t PTI " + CheckForInfinity(singleStatistic.ForceTimeIntegral / ((IDescriptionWithAreas)singleStatistic.Header).TotalArea / 1000d) + " kPa*s \t\n");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            #region One insole report
                                            // One insole, or none counted, is reported through the
                                            // left statistic alone.
                                            if (indexSteps > 0)
                                                TrackBallStatistic.Append("St " + leftStatistic.CurrentStepNumber + " Ct:" + leftStatistic.AverageContactTime.ToString("#") + " ms\n");
                                            else
                                                TrackBallStatistic.Append("St -- Ct:--ms\n");

                                            if (!LibGlobalSettings.Settings.IsPressurePresent)
                                            {
                                                // When App.Pad is false, FOIB and ABLT appear only
                                                // as placeholders; when it is true, ABLT is added if
                                                // it is finite.
                                                if (!App.Pad)
                                                {
                                                    TrackBallStatistic.Append("\t\nFOIB  = --\t");
                                                    TrackBallStatistic.Append("\nABLT  = --\t");
                                                }
                                                else if (MathHelper.IsNotInfinity(totalStatistic.Ablt))
                                                {
                                                    TrackBallStatistic.Append("\nABLT " + totalStatistic.Ablt.ToString("F01") + " N\t");
                                                }
                                            }
                                            else
                                            {
                                                if (leftStatistic.SensorCount == 1)
                                                {
                                                    TrackBallStatistic.Append("\t\n" + " PTI " + CheckForInfinity(leftStatistic.ForceTimeIntegral / ((IDescriptionWithAreas)leftStatistic.Header).TotalArea / 1000d) + " kPa*s \t\n");
                                                }
                                            }

                                            #endregion
                                        }

                                        // Acceleration lines use three decimals. Trackball 2 in
                                        // cut mode leaves them out, as it does the step lines.
                                        if (!cutOption || (NumofChartTrackBall != 2))
                                        {
                                            if (FileListClass.FLC.AccValues.Count > 0)
                                            {
                                                TrackBallStatistic.Append("\nAccX = " + accValue.mAX.ToString("F03") + "\t");
                                                TrackBallStatistic.Append("\nAccY = " + accValue.mAY.ToString("F03") + "\t");
                                                TrackBallStatistic.Append("\nAccZ = " + accValue.mAZ.ToString("F03") + "\t");
                                            }
                                        }

                                        // The whole statistic block becomes this point's label, in
                                        // black with 8 px side margins.
                                        chartPointInfos [z].Label = TrackBallStatistic.ToString();
                                        chartPointInfos [z].LabelStyle.MarginLeft = 8;
                                        chartPointInfos [z].LabelStyle.MarginRight = 8;
                                        chartPointInfos [z].LabelStyle.TextColor = Color.Black;

                                        LabelStyle.BackgroundColor = Color.Argb(150, Color.Aquamarine.R, Color.Aquamarine.G, Color.Aquamarine.B);
                                    }
                                    else
                                    {
                                        // Points after the first visible one are hidden so that
                                        // only one statistic block shows.
                                        chartPointInfos[z].IsVisible = false;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without statistics, the WhiteSmoke background at alpha 190 is
                            // restored.
                            var background = Color.WhiteSmoke;
                            LabelStyle.BackgroundColor = Color.Argb(190, background.R, background.G, background.B);
                        }

                    }

                    #endregion

                }
                catch (Exception e)
                {
                    App.Logger.WriteDebugLog("OnLabelsGenerated error", e, false);
                }

                // A pass counts as a bad segment unless some point has Area exactly 1.
                badSegment = true;
                if (chartPointInfos.Count > 0)
                {
                    foreach (var info in chartPointInfos)
                    {
                        if ((info.ChartDataPoint as SeriesClassModel).Area == 1)
                        {
                            badSegment = false;
                            break;
                        }
                    }
                }

                try {
                    // Records each point's index for callers of LeftRight while cut mode is on.
                    if ( cutOption ) {
                        LeftRight = null;
                        LeftRight = new int[chartPointInfos.Count];
                        for ( int i = 0; i < chartPointInfos.Count; i++ )
                            LeftRight[i] = chartPointInfos[i].DataPointIndex;
                    }
                } catch ( Exception e ) {
                    App.Logger.WriteDebugLog("OnLabelsGenerated error", e, false);
                }

                try
                {
                    // With statistics the list goes to the base as it is; otherwise it is
                    // reordered first.
                    if (UseStatistic)
                        base.OnLabelsGenerated(chartPointInfos); // for trackball statistic.
                    else
                    {
                        // Orders the groups by the position of "-R" in the name, which puts names
                        // without "-R" first. Each group is then ordered by Area, and the shared
                        // list is refilled in that order. The dictionary here holds no "Ave"
                        // series, so the refill skips their slots and leaves them unchanged.
                        var chInfos = ChartPointDictionary.OrderBy(Key => Key.Key.IndexOf("-R")).ToList();
                        int chartPointInfosIndex = 0;

                        foreach (var item in chInfos)
                        {
                            List<ChartPointInfo> sortedItems = item.Value.OrderBy(area => ((area.ChartDataPoint as SeriesClassModel).Area)).ToList();
                            for (int i = 0; i < item.Value.Count; i++)
                            {
                                // Skips slots that hold "Ave" series, so they keep their
                                // positions.
                                while (GetSeriesName(chartPointInfos[chartPointInfosIndex].Series.Label).IndexOf("Ave") != -1)
                                    chartPointInfosIndex++;
                                chartPointInfos[chartPointInfosIndex] = sortedItems[i];
                                chartPointInfosIndex++;
                            }
                        }

                        base.OnLabelsGenerated(chartPointInfos);
                    }
                }
                catch (Exception e)
                {
                    App.Logger.WriteDebugLog("OnLabelsGenerated error", e, false);
                }

                // Runs after the try as well, so the base receives the list even if the steps
                // above threw; when they succeeded, the base has already seen it once in this
                // pass.
                base.OnLabelsGenerated(chartPointInfos);
            }
            else
            {
                // Same point as the last full pass: only LeftRight, the position and the "Index"
                // message are refreshed.
                try {
                    if (cutOption) {
                        LeftRight = null;
                        LeftRight = new int[chartPointInfos.Count];
                        for (int i = 0; i < chartPointInfos.Count; i++)
                            LeftRight[i] = chartPointInfos[i].DataPointIndex;
                    }

                    if (chartPointInfos.Count > 0) {
                        foreach (var info in chartPointInfos) {
                            var model = info.ChartDataPoint as SeriesClassModel;
                            // The position updates only when some point has positive Area and no
                            // zoom change is pending; each such point re-reads the first point's
                            // values.
                            if (model.Area > 0 && !zoomChange) {
                                positionIndex = (int) ((chartPointInfos [0].ChartDataPoint as SeriesClassModel).ForcePoint);
                                if (!DeniedToUpdate)
                                    PosTime = (chartPointInfos[0].ChartDataPoint as SeriesClassModel).TimeValueInt;
                            }
                        }
                    }

                    object[] args = new object[2];
                    args[0] = positionIndex;
                    args[1] = NumofChartTrackBall;
                    if (ValueMaster != null)
                        MessagingCenter.Send<ChartTrackballBehaviorExt, object[]>(this, "Index", args);
                } catch (Exception e) {
                    App.Logger.WriteDebugLog("OnLabelsGenerated error", e, false);
                }

                base.OnLabelsGenerated(chartPointInfos);
            }
            #endregion
        }

        /// <summary>
        /// Drops the last two characters of a series label to get the group name. Example: "Left A"
        /// becomes "Left". A label shorter than two characters makes Substring throw.
        /// </summary>
        private string GetSeriesName(string Name)
        {
            int nlen = Name.Length;
            int nstart = 0;
            int nCount = nlen - 2 - nstart;
            return Name.Substring(nstart, nCount);
        }

        /// <summary>
        /// Force point index of the first point at the last update, or -1 before any.
        /// </summary>
        public int GetPositionIndex()
        {
            return positionIndex;
        }

        /// <summary>
        /// Same effect as UpdateLayout.
        /// </summary>
        public void UpdateL() {
            OnLayoutUpdated();
        }
    }
}
