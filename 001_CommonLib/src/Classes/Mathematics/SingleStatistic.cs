/*
 * Holds the statistics for one sensor device and works out which part of a recording they cover.
 * The owning TotalStatistic creates one instance per device description and passes itself as
 * parent, and the threshold and limits are read back through that parent. DefineBounds must run
 * before the time values mean anything: it copies frame bounds from the calculation options, then
 * DefineStartEndTimes turns them into times relative to the first frame. GetStrides scans the
 * frame list for the first and last step after a low-force gap and returns a step or stride count.
 * Clear resets every average to the MyInfinity sentinel and resizes the contact arrays from
 * SensorCount.
 */
using CommonLib.Interfaces;
using LibConsts = CommonLib.Classes.Constants.LibConsts;
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using static CommonLib.Classes.LibUtilities;
// ReSharper disable InconsistentNaming
// ReSharper disable ConvertToAutoPropertyWhenPossible

namespace CommonLib.Classes.Mathematics
{
    // ReSharper disable once InconsistentNaming
    public class SingleStatistic
    {
        /// <summary>
        /// Clear replaces this with a new empty list, so any reference taken earlier keeps the old
        /// contents.
        /// </summary>
        public List<double> AveragePeakForcesForAllSteps;
        /// <summary>
        /// Supplies Threshold for GetStrides and the limits exposed below.
        /// </summary>
        internal TotalStatistic Parent { get; }

        public IDeviceDescription Header { get; }

        public LeftRightEnum LeftRight { get; set; }
        public int CurrentStepNumber { get; set; }

        public double AverageContactTime { get; set; }

        public double AveragePeakForce { get; set; }
        public double AveragePeakPressure { get; set; }
        public double AverageLoadingRate { get; set; }
        public double ForceTimeIntegral { get; set; }

        public string DeviceName { get; set; }
        public byte TimePerFrame { get; set; }
        public byte SensorCount { get; set; }

        /// <summary>
        /// Start time in seconds, measured from the first frame of the data list.
        /// </summary>
        public float TimeFrom { get; set; }
        /// <summary>
        /// After DefineStartEndTimes, TimeTo and TimeToAblt both hold the same end time, rebased to
        /// the first frame.
        /// </summary>
        public float TimeTo { get; set; }
        public float TimeToAblt { get; set; }

        /// <summary>
        /// Has six entries after Clear and is read by zone index in ToString and
        /// GetContactInAreaByName.
        /// </summary>
        public float[] ContactInAreas { get; set; }

        /// <summary>
        /// Holds one row of three values for a single sensor, otherwise one row per sensor plus one
        /// extra row.
        /// </summary>
        public double[][] ContactInPercents { get; set; }


        public float LowerLimit => Parent.LowerLimit;

        public float UpperLimit => Parent.UpperLimit;

        public byte MultiSensorLayout { get; set; }

        /// <summary>
        /// Frame indices set by DefineBounds from the options; DefineStartEndTimes, GetLowerStep
        /// and GetUpperStep read them.
        /// </summary>
        internal int LowerBound { get; set; }
        internal int UpperBound { get; set; }
        /// <summary>
        /// Position of this instance in the parent's Statistics array.
        /// </summary>
        internal int Index { get; set; }
        public int StepCount { get; internal set; }

        /// <summary>
        /// Serialises the LastSteps block in GetStrides, where the current frame is read from the
        /// options and turned into a lower frame index.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Header is required. The device fields are copied from it before Clear because Clear
        /// sizes ContactInPercents from SensorCount.
        /// </summary>
        public SingleStatistic(TotalStatistic parent, IDeviceDescription header, int index)
        {
            Parent = parent;
            Header = header ?? throw new ArgumentNullException();
            LeftRight = header.LeftRight;
            DeviceName = header.DeviceName;
            TimePerFrame = header.TimePerFrame;
            SensorCount = header.SensorCount;
            MultiSensorLayout = header.MultiSensorLayout;
            Index = index;
            Clear();
        }

        public void Clear()
        {
            // Example: SensorCount 4 gives 1 + 4 = 5 rows, while SensorCount 1 or 0 leaves a
            // single row.
            var contactsCount = 1;
            if (SensorCount > 1)
            {
                contactsCount += SensorCount;
            }
            ContactInPercents = new double[contactsCount][];
            for (byte i = 0; i < contactsCount; i++)
            {
                ContactInPercents[i] = new double[3];
            }

            ContactInAreas = new float[6];

            // MyInfinity marks a value as not yet calculated, the same sentinel that
            // TotalStatistic.FoibString prints as a dash.
            AverageContactTime = LibConsts.MyInfinity;
            AveragePeakForce = LibConsts.MyInfinity;
            AverageLoadingRate = LibConsts.MyInfinity;
            ForceTimeIntegral = LibConsts.MyInfinity;
            AveragePeakPressure = LibConsts.MyInfinity;
            AveragePeakForcesForAllSteps = new List<double>();
        }

        /// <summary>
        /// Returns the zone name with NUL characters removed, or an empty string when the index is
        /// past the zone list.
        /// </summary>
        public string AreaName(byte index)
        {
            if (Header != null && index < Header.Zones.Length)
            {
                return Header.Zones[index].Name.Replace("\0", "");
            }
            return "";
        }



        /// <summary>
        /// Converts the frame bounds into times relative to data[0]. The end frame depends on the
        /// mode: TillCurrent uses UpperBound itself, All uses the latest time in the list, and
        /// measurement data or any other mode uses UpperBound - 1, treating the bound as exclusive.
        /// </summary>
        internal void DefineStartEndTimes(IDataList data, CalculationOptions options)
        {
            try
            {
                if (data.Count > 0)
                {
                    // Example: times 100.0 at index 0 and 102.5 at LowerBound give TimeFrom 2.5.
                    TimeFrom = data[LowerBound].CurrentTime - data[0].CurrentTime;
                    if (!options.IsMeasurement)
                    {
                        if (options.HowToCalculate == CalculateBy.TillCurrent)
                        {
                            TimeToAblt = data[UpperBound].CurrentTime;
                        }
                        else if (options.HowToCalculate == CalculateBy.All)
                        {
                            TimeToAblt = data.Max(d => d.CurrentTime);
                        }
                        else
                        {
                            TimeToAblt = data[UpperBound - 1].CurrentTime;
                        }
                    }
                    else
                    {
                        TimeToAblt = data[UpperBound - 1].CurrentTime;
                    }

                    // The absolute end time is rebased to the first frame and stored in both end
                    // properties.
                    TimeTo = TimeToAblt = TimeToAblt - data[0].CurrentTime;
                }
            }
            catch (Exception e)
            {
                // Failures, such as a bound outside the list, are logged and not rethrown;
                // TimeFrom may already be updated while the end times keep their earlier values.
                Utility.WriteDebugLog("DefineStartEndTimes: LowerBound = " + LowerBound + ", UpperBound = " + UpperBound, e);
            }

        }


        /// <summary>
        /// Finds the first and last step boundaries in a frame window, writes their times to
        /// timeFrom and timeTo (both stay 0 when not found) and returns the steps between them.
        /// Returns 0 when index has no entry in options.Positions, MyInfinity when the LastSteps
        /// window would start before frame 0, and data.StrideCount in All mode.
        /// </summary>
        internal int GetStrides(IDataList data, CalculationOptions options, int index, out float timeFrom, out float timeTo)
        {
            timeFrom = 0;
            timeTo = 0;

            var upper = data.Count;
            var lower = 0;

            if (index >= options.Positions.Length)
            {
                return 0;
            }


            if (options.HowToCalculate == CalculateBy.LastSteps)
            {
                lock (_lock)
                {
                    // The window ends at this position's current frame, clamped to the last frame
                    // when that frame is outside the list.
                    upper = options.CurFrame(index);
                    if (upper >= data.Count || upper < 0)
                        upper = data.Count - 1;

                    if (upper < data.Count && upper > -1)
                        lower = (int)((data[upper].CurrentTime - data.Owner.Settings.CadenceOverSecs) * 1000 / TimePerFrame);
                }

                // A negative start, reached when the current frame's time is below
                // CadenceOverSecs, returns the sentinel instead of a count.
                if (lower < 0)
                    return LibConsts.MyInfinity;
            }

            else if (options.HowToCalculate == CalculateBy.ForRange)
            {
                // FrameTo is clamped to the last frame. Because lower is still 0 here, it becomes
                // options.FrameFrom.
                upper = options.FrameTo < data.Count ? options.FrameTo : data.Count - 1;
                lower = lower >= 0 ? options.FrameFrom : 0;
            }


            var found = false;
            var foundTime = false;
            if (options.HowToCalculate == CalculateBy.All)
            {
                // The start is the first frame at or above Threshold that follows at least one
                // frame below it, so a recording that begins mid-contact skips that first contact.
                for (int i = lower; i < upper; i++)
                {
                    var force = data[i].TotalForce();
                    if (force >= Parent.Threshold && found)
                    {
                        timeFrom = data[i].CurrentTime;
                        break;
                    }

                    if (force < Parent.Threshold)
                    {
                        found = true;
                    }
                }

                var foundPrevious = false;
                float timeStartFrom = 0;

                // Scans backwards and tracks the latest run of frames at or above Threshold. Once
                // that run spans at least MinCycle / 1000 seconds, the next earlier frame below
                // Threshold gives timeTo.
                for (int i = upper - 1; i > lower; i--)
                {
                    var force = data[i].TotalForce();
                    if (force < Parent.Threshold && foundTime)
                    {
                        // Adding one frame duration (TimePerFrame 10 gives 0.01 s) points at the
                        // run's first frame rather than the gap frame before it.
                        timeTo = data[i].CurrentTime + TimePerFrame / 1000f;
                        break;
                    }

                    if (!foundPrevious && force >= Parent.Threshold)
                    {
                        foundPrevious = true;
                        timeStartFrom = data[i].CurrentTime;
                    }

                    if (foundPrevious && force < Parent.Threshold)
                    {
                        foundPrevious = false;
                    }

                    if (foundPrevious && (timeStartFrom - data[i].CurrentTime) >= data.Owner.Settings.MinCycle / 1000)
                    {
                        foundTime = true;
                    }
                }

                // In All mode the count comes from the data list, not from the scan.
                return data.StrideCount;
            }

            int stepFrom = 0;
            // Start step: the first InStep frame after at least one frame below Threshold.
            for (int i = lower; i < upper; i++)
            {

                if (data[i].InStep && found)
                {
                    timeFrom = data[i].CurrentTime;
                    stepFrom = data.GetStepNumber(i);

                    // If that frame has no step number in a ForRange window, the first step
                    // definition starting in (lower, upper] is used instead; First throws when no
                    // definition starts there.
                    if (options.HowToCalculate == CalculateBy.ForRange && stepFrom == -1 && data.StepDefinitions != null && data.StepDefinitions.Count > 0)
                    {
                        stepFrom = data.StepDefinitions.First(t => t.StepStart <= upper && t.StepStart > lower).StepNumber;
                    }

                    break;
                }

                if (data[i].TotalForce() < Parent.Threshold)
                {
                    found = true;
                }
            }


            var stepTo = 0;
            // End step: scanning backwards, the first InStep frame for which foundTime is set.
            for (int i = upper - 1; i > lower; i--)
            {
                var upperForce = data[i - 1].TotalForce();

                // Outside measurements, foundTime is recomputed for every frame, so the end frame
                // must directly follow a frame below Threshold.
                if (!options.IsMeasurement)
                {
                    if (i > 0 && upperForce < Parent.Threshold)
                    {
                        foundTime = true;
                    }
                    else
                    {
                        foundTime = false;
                    }
                }

                // For measurements, foundTime stays set once any frame, counting back from the
                // end, falls below Threshold.
                if (data[i].TotalForce() < Parent.Threshold && options.IsMeasurement)
                {
                    foundTime = true;
                }

                if (data[i].InStep && foundTime)
                {
                    timeTo = data[i].CurrentTime;
                    stepTo = data.GetStepNumber(i);
                    break;
                }
            }

            // Example: stepFrom 3 and stepTo 10 give 7.
            var stepCount = stepTo - stepFrom;
            return stepCount;
        }


        /// <summary>
        /// Index of the first step definition that starts after LowerBound, or the definition count
        /// when none does.
        /// </summary>
        internal int GetLowerStep(IDataList data)
        {
            for (var i = 0; i < data.StepDefinitions.Count; i++)
            {
                if (data.StepDefinitions[i].StepStart > LowerBound)
                {
                    return i;
                }
            }
            return data.StepDefinitions.Count;
        }

        /// <summary>
        /// Index of the last step definition that ends before UpperBound; 0 is returned both for a
        /// match at index 0 and when nothing matches.
        /// </summary>
        internal int GetUpperStep(IDataList data)
        {
            for (var i = data.StepDefinitions.Count - 1; i >= 0; i--)
            {
                if (data.StepDefinitions[i].StepEnd < UpperBound)
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Bounds must be set before DefineStartEndTimes, which reads them to compute the times.
        /// </summary>
        internal void DefineBounds(ref IDataList data, CalculationOptions options)
        {
            LowerBound = options.GetLowerBound();
            UpperBound = options.GetUpperBound(data.Count);
            DefineStartEndTimes(data, options);
        }

        /// <summary>
        /// Lists the device fields, then each zone contact with two decimals, then every
        /// ContactInPercents value on its own line.
        /// </summary>
        public override string ToString()
        {
            var ret = new StringBuilder();
            if (DeviceName == null)
            {
                ret.AppendLine("No device");
            }
            else
            {
                ret.AppendLine("LeftRight=" + LeftRight).
                    AppendLine("StepCount=" + StepCount).
                    AppendLine("CurrentStepNumber=" + CurrentStepNumber).
                    AppendLine("AverageContactTime=" + AverageContactTime).
                    AppendLine("AveragePeakForce=" + AveragePeakForce).
                    AppendLine("AverageLoadingRate=" + AverageLoadingRate).
                    AppendLine("ForceTimeIntegral=" + ForceTimeIntegral).
                    AppendLine("DeviceName=" + DeviceName).
                    AppendLine("TimePerFrame=" + TimePerFrame).
                    AppendLine("SensorCount=" + SensorCount).
                    AppendLine("TimeFrom=" + TimeFrom + " (" + TimeSpan.FromSeconds(TimeFrom) + ")").
                    AppendLine("TimeTo=" + TimeTo + " (" + TimeSpan.FromSeconds(TimeTo) + ")").
                    AppendLine("TimeToAblt=" + TimeToAblt + " (" + TimeSpan.FromSeconds(TimeToAblt) + ")");
            }


            for (int i = 0; i < ContactInAreas.Length; i++)
            {
                // Zone names come from Header.Zones at the same index as ContactInAreas.
                ret.AppendLine("Contact in " + Header.Zones[i].Name + " = " + ContactInAreas[i].ToString("F02"));
            }

            foreach (var l in ContactInPercents)
            {
                foreach (var p in l)
                {
                    ret.AppendLine(p.ToString("F02"));
                }
            }

            return ret.ToString();
        }


        /// <summary>
        /// Returns 0 for a single-sensor device or when no zone name matches exactly; otherwise
        /// returns the contact value at the matching zone's index.
        /// </summary>
        public float GetContactInAreaByName(string name)
        {
            if (SensorCount == 1)
            {
                return 0;
            }

            for (var i = 0; i < Header.Zones.Length; i++)
            {
                if (Header.Zones[i].Name == name)
                {
                    return ContactInAreas[i];
                }
            }

            return 0;
        }


        /// <summary>
        /// Looks up a zone's area by name, trimming both names and skipping blank zone names.
        /// Returns 0 for a single sensor, no zones, no match, or a zone without an area.
        /// </summary>
        public float GetAreaByName(string name)
        {
            if (SensorCount == 1)
            {
                return 0;
            }

            name = name.Trim();

            if (Header.Zones == null)
            {
                return 0;
            }

            for (var i = 0; i < Header.Zones.Length; i++)
            {
                var curName = Header.Zones[i].Name;
                if (!string.IsNullOrWhiteSpace(curName) && curName.Trim() == name)
                {
                    if (Header.Zones[i].Area == null)
                        return 0;
                    return Header.Zones[i].Area.Value;
                }
            }

            return 0;
        }
    }
}
