/*
 * Computes per-sensor and combined step statistics from recorded sensor data into a shared
 * TotalStatistic. Calculate must run first: it stores the options and the statistic in static
 * fields that every other method here reads. For each sensor it then finds the current step and
 * runs CalculateParams (step averages) and CalculateContacts (contact shares and force-time
 * integral). Last it derives Foib and Ablt and calls CalculateCadence. The work is synchronous, so
 * each returned Task is already complete, and any figure that cannot be computed is left at
 * LibConsts.MyInfinity.
 */
using CommonLib.Consts;
using CommonLib.Enums;
using CommonLib.Events;
using CommonLib.Interfaces;
using System;
using System.Threading.Tasks;

namespace CommonLib.Classes.Mathematics
{
    /// <summary>
    /// Static storage for calculations results 
    /// </summary>
    public static class Calculations
    {
        #region Internal variables
        /// <summary>
        /// Set by each Calculate call and shared by every helper, so a second Calculate running at
        /// the same time would overwrite the first one's options and target.
        /// </summary>
        private static CalculationOptions _options;
        private static TotalStatistic _statistic;
        /// <summary>
        /// Flag for the sensitivity scan in CalculateContacts: it ends the frame-by-frame search
        /// inside one step once any sensor reaches the threshold.
        /// </summary>
        private static bool _stepProcessed;

        #endregion

        #region Public and private methods

        /// <summary>
        /// Makes all calculations of common statistical parameters
        /// </summary>
        public static async Task<bool> Calculate (IFileListClass fileList, TotalStatistic statistic, CalculationOptions calculationOptions) 
        {
            #region Internal calculations methods
            // Returns the index of the step just before the one at curFrame, or -1 for empty data
            // or an out-of-range frame. minCycle converts MinCycle into a frame stride: MinCycle
            // 300 and TimePerFrame 10 give 30 - 1 = 29 frames per backward jump.
            int BeforeFirstStep(int curFrame, IDataList data, int frequency)
            {
                // time calibration in frames
                // 1 meter step will have greater value then 3 meter step, so display sensitivity will be adopted
                int minCycle = (fileList.Settings.MinCycle / data.Description.TimePerFrame) - 1;
                var ret = -1; // index with non-zero Step value

                // we are looking for the first non-Step value
                if (data.Count > 0 && curFrame > -1 && curFrame < data.Count)
                {
                    // starting point
                    var i = data.GetStepNumber(curFrame);
                    // The frame lies between steps, so search backward in minCycle strides until a
                    // frame inside a step is found.
                    if (i == -1) // we are looking only for not-in-Step values 
                    {
                        i = curFrame;
                        int origin;
                        float maxS = fileList.Settings.MaxCycle / 1000f;

                        // The loop stops on a frame inside a step, at index 0 or below, or once
                        // the time gap exceeds MaxCycle / 1000. On that time-out, origin holds the
                        // step number of the last frame checked, which may be -1.
                        do
                        {
                            origin = data.GetStepNumber(i);
                            if (data[curFrame].CurrentTime - data[i].CurrentTime > maxS) // time too long, quit
                            {
                                break;
                            }
                            // move back to the first Step value
                            i -= minCycle;
                        } while (origin == -1 && i > -1);
                        // we remembered the first Step's index in the origin variable
                        // going forward in order to find the transition if any
                        i = origin;
                    }
                    else
                    {
                        // The frame is inside a step, so the previous step's number is returned.
                        i--;
                    }

                    ret = i;
                }

                return ret;
            }

            // Writes this sensor's current step into _options.Positions, then fills the sensor's
            // statistic. A null data list yields false and leaves the statistic untouched.
            Task<bool> CalculateOneSensor (SingleStatistic single, IDataList localData, int index)
            {
                if (localData == null)
                {
                    return Task.FromResult(false);
                }

                single.DefineBounds(ref localData, _options);

                // In TillCurrent mode the +1 turns "step before" back into the step that holds the
                // frame: a frame in step 4 gives 3 + 1 = 4.
                int shift = _options.HowToCalculate == CalculateBy.TillCurrent ? 1 : 0;
                _options.Positions [index].CurStep = BeforeFirstStep(_options.Positions [index].CurFrame, localData, 1) + shift;
                single.CurrentStepNumber = _options.CurStep(single.Index);

                // different methods
                if (_options.HowToCalculate == CalculateBy.ForRange)
                {
                    // ForRange runs the two passes one after another, not in parallel.
                    CalculateParams(fileList, localData, single);
                    CalculateContacts(localData, single);
                }
                else
                {
                    // Parallel.Invoke blocks until both passes finish, so both results are
                    // complete when this method returns.
                    Parallel.Invoke(() => CalculateContacts(localData, single),
                                    () => CalculateParams(fileList, localData, single) );
                }

                return Task.FromResult(true);
            }

            #endregion

            var maxForce = 0.0;
            var minForce = 0.0;
            _options = calculationOptions;
            _statistic = statistic;
            try
            {
                // Each task is already complete when it is stored, so an exception from any sensor
                // surfaces inside this loop and is caught below.
                var tasks = new Task[_statistic.Statistics.Length];
                for (int i = 0; i < _statistic.Statistics.Length; i++)
                {
                    tasks[i] = CalculateOneSensor(statistic.Statistics[i], fileList.GetDataList(statistic.Devices[i].DeviceName), i);
                }
                await Task.WhenAll(tasks);
            }
            catch (Exception)
            {
                // A sensor that fails leaves its figures and those of the sensors after it
                // uncomputed, so no balance, activity or cadence comes from them.
                return false;
            }

            // Foib and Ablt stay MyInfinity unless there are at most two sensors and the forces
            // allow the computation below.
            statistic.Foib = Consts.LibConsts.MyInfinity;
            statistic.Ablt = Consts.LibConsts.MyInfinity;
            // Sensor 0 is always treated as "max" and sensor 1 as "min", whichever is larger.
            if (statistic.Statistics.Length <= 2)
            {
                maxForce = statistic.Statistics[0].ForceTimeIntegral;
                var maxHave = maxForce > 0;
                var minHave = false;
                if (statistic.Statistics.Length > 1)
                {
                    minForce = statistic.Statistics[1].ForceTimeIntegral;
                    minHave = minForce > 0;
                }
                if (maxHave && minHave)
                {
                    // Relative difference of the two integrals: 60 and 40 give 20 / 100 = 0.2; 40
                    // and 60 give -0.2.
                    statistic.Foib = (maxForce - minForce) / (maxForce + minForce);
                }
                // Whole-recording mode divides by the file's full length; other modes divide by
                // the measured duration.
                var totalTime = _options.HowToCalculate == CalculateBy.All ? fileList.MaxTime : statistic.MeasurementDuration;
                if (totalTime > 0)
                {
                    var maxForceforAblt = maxHave ? maxForce : 0.0;
                    var minForceForAblt = minHave ? minForce : 0.0;
                    statistic.Ablt = (maxForceforAblt + minForceForAblt) / totalTime;
                }
            }
            // Runs after the per-sensor passes because it reads their step data and the
            // measurement duration.
            await CalculateCadence (fileList);
            return true;
        }

        #endregion
        #region Public and private properties
        /// <summary>
        /// True, if step processed 
        /// </summary>
        private static bool StepProcessed 
        { 
            get => _stepProcessed; 
            set => _stepProcessed = value; 
        }
	    #endregion
        /// <summary>
        /// Counts how the force in each frame falls against the global limits and counts sensor
        /// contact per step. It then sets ForceTimeIntegral from the cumulative FTI values. In
        /// ForRange and TillCurrent it also lowers statistic.LowerBound by one.
        /// </summary>
        private static Task<bool> CalculateContacts (IDataList data, SingleStatistic statistic)
        {
            #region Internal methods
            // Puts one frame's force for one region into bucket 0 (below lower limit), 2 (above
            // upper limit) or 1 (between). Negative forces are not counted.
            void ProceedFootRegion(long index, byte regionIndex)
            {
                var forceInRegion = data.GetValueForDisplay(index, regionIndex);
                // contact calculation
                var lowerLimit = LibGlobalSettings.Settings.GetLowerLimit();
                var upperLimit = LibGlobalSettings.Settings.GetUpperLimit();

                if (forceInRegion < lowerLimit && forceInRegion >= 0)
                {
                    statistic.ContactInPercents[regionIndex][0]++;
                }
                else if (forceInRegion > upperLimit)
                {
                    statistic.ContactInPercents[regionIndex][2]++;
                }
                else if (forceInRegion >= 0)
                {
                    statistic.ContactInPercents[regionIndex][1]++;
                }

            }
            #endregion
            // In LastSteps mode nothing here is recalculated, not even ForceTimeIntegral.
            if (_options.HowToCalculate == CalculateBy.LastSteps || data.Count == 0)
            {
                return Task.FromResult(true);
            }

            // reset contacts
            for (byte i = 0; i < statistic.ContactInPercents.Length; i++)
            {
                for (byte j = 0; j < 3; j++)
                    statistic.ContactInPercents[i][j] = 0;
            }

            for (int i = 0; i < statistic.ContactInAreas.Length; i++)
                statistic.ContactInAreas[i] = 0;
            // Counts only frames visited by the loop below; it becomes the denominator for
            // ContactInPercents.
            var pointCount = 0;
            var threshold = statistic.Parent.Threshold;
            var isKinematic = data.Owner.Settings.ShowForceLines;
            // Counting contact per step is done only without force lines and with more than one
            // sensor.
            var sensitivity = !data.Owner.Settings.ShowForceLines && statistic.SensorCount > 1;

            // it is not necessary to sum all values at calculateNow mode
            if (_options.HowToCalculate != CalculateBy.TillCurrent)
            {
                // Region 0 is always classified, and with several sensors regions 1 through
                // SensorCount are too, so ContactInPercents needs SensorCount + 1 rows.
                for (var j = statistic.LowerBound; j < statistic.UpperBound; j++)
                {
                    if (_options.HowToCalculate == CalculateBy.All || _options.HowToCalculate == CalculateBy.ForRange)
                    {
                        pointCount++;
                        if (isKinematic)
                        {
                            ProceedFootRegion(j, 0);
                            if (statistic.SensorCount > 1)
                            {
                                for (byte i = 1; i <= statistic.SensorCount; i++)
                                {
                                    ProceedFootRegion(j, i);
                                }
                            }
                        }
                    }
                }

                // sensitivity calculations
                if (sensitivity && data.StepDefinitions.Count > 0)
                {
                    // Each step in the statistic's range is scanned from its start frame. At the
                    // first frame where any sensor reaches the threshold, every sensor at or above
                    // it in that frame gains one count, and the scan moves to the next step.
                    var firstStep = statistic.GetLowerStep(data);
                    var lastStep = statistic.GetUpperStep(data);
                    for (int i = firstStep; i <= lastStep; i++)
                    {
                        StepProcessed = false;
                        var stepPosition = data.StepDefinitions[i].StepStart;
                        // The do-while always reads the StepStart frame, even when the step's end
                        // comes before it.
                        do
                        {
                            var position = data[stepPosition];
                            for (int j = 0; j < statistic.SensorCount; j++)
                            {
                                if (position.GetForce(j) >= threshold)
                                {
                                    StepProcessed = true;
                                    statistic.ContactInAreas[j]++;
                                }
                            }
                            stepPosition++;
                        } while (stepPosition <= data.StepDefinitions[i].StepEnd && stepPosition < data.Count && !StepProcessed); // at least one of the sensors more the Threshold; surface has been contacted
                    }
                } // end sensitivity calculations
            }

            // total FTI
            var upper = statistic.UpperBound;
            // ForRange and TillCurrent use the frame before each bound. The FTI values are
            // cumulative, so their difference covers the range.
            if (_options.HowToCalculate == CalculateBy.ForRange || _options.HowToCalculate == CalculateBy.TillCurrent)
            {
                upper--;
                statistic.LowerBound--;
            }

            if (statistic.LowerBound < 0)
            {
                statistic.LowerBound = 0;
            }

            // When the bound reaches the end of the data, this replaces the earlier decrement with
            // UpperBound - 1 so the index stays within Count.
            if (statistic.UpperBound >= data.Count)
            {
                upper = statistic.UpperBound - 1; // shift required at recording from bin file
            }
            // Example: cumulative FTI 5000 at upper and 1000 at lower, with TimePerFrame 10, gives
            // 4000 * 10 / 1000 = 40.
            var lastFti = _options.HowToCalculate == CalculateBy.All
                ? data.SumForFTI
                : data[upper].FTI - data[statistic.LowerBound].FTI;
            statistic.ForceTimeIntegral = lastFti * statistic.TimePerFrame / 1000.0;

            if (_options.HowToCalculate == CalculateBy.All || _options.HowToCalculate == CalculateBy.ForRange)
            {
                var numberOfSteps = 1;
                if (data.StepCount > 0 && _options.HowToCalculate == CalculateBy.All)
                {
                    numberOfSteps = data.StepCount;
                }
                else if (statistic.StepCount > 0 && _options.HowToCalculate == CalculateBy.ForRange)
                {
                    numberOfSteps = statistic.StepCount;
                }

                for (var i = 0; i < statistic.ContactInAreas.Length; i++)
                {
                    // Converts per-step contact counts into a share of the steps as a percentage,
                    // capped at 100. With no steps known, one step is the divisor.
                    statistic.ContactInAreas[i] = statistic.ContactInAreas[i] / numberOfSteps * 100f; // normalize
                    if (statistic.ContactInAreas[i] > 100)
                    {
                        statistic.ContactInAreas[i] = 100;
                    }
                }
                if (pointCount > 0) //100% only
                {
                    for (byte i = 0; i < statistic.ContactInPercents.Length; i++)
                    {
                        for (byte j = 0; j < 3; j++)
                        {
                            // Example: 30 of 120 counted frames give 30 * 100 / 120 = 25 percent.
                            statistic.ContactInPercents[i][j] = statistic.ContactInPercents[i][j] * 100.0 / pointCount;
                            if (statistic.ContactInPercents[i][j] > 100)
                            {
                                statistic.ContactInPercents[i][j] = 100;
                            }
                        }
                    }
                }
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Averages loading rate, contact time and peak force over the chosen step range and sets
        /// StepCount. Data with no frames or no steps returns without resetting the previous
        /// values.
        /// </summary>
        private static Task<bool> CalculateParams(IFileListClass fileList, IDataList data, SingleStatistic statistic)
        {
            if (data == null || data.Count == 0 || data.StepDefinitions.Count == 0)
            {
                return Task.FromResult(true);
            }

            // ranges calculation
            var ourRange = GetStepsRange(data.Owner.Settings, statistic.Index);
            // Without a fixed range from GetStepsRange, the range comes from the statistic's frame
            // bounds. higherRange is exclusive, so the range is [lowerRange, higherRange).
            var lowerRange = ourRange?.Lower ?? statistic.GetLowerStep(data);
            // Example: GetStepsRange (6, 9) gives lower 6 and exclusive upper 10. When UpperBound
            // equals Count, every step through StepCount is included.
            var higherRange = ourRange?.Upper + 1 ?? (data.Count == statistic.UpperBound ? data.StepCount : statistic.GetUpperStep(data) + 1);

            if (higherRange > data.StepDefinitions.Count)
            {
                higherRange = data.StepDefinitions.Count;
            }

            var points = 0;
            statistic.AverageLoadingRate = 0;
            statistic.AverageContactTime = 0;
            statistic.AveragePeakForce = 0;
            switch (_options.HowToCalculate)
            {
                case CalculateBy.TillCurrent:
                    {
                        // TillCurrent reports the contact time of the last step before the current
                        // one, and StepCount counts steps up to it. AverageLoadingRate stays 0
                        // here.
                        var curStep = _options.CurStep(statistic.Index) - 1;

                        if (curStep > -1 && curStep < data.StepDefinitions.Count)
                        {
                            statistic.AverageContactTime = data.StepDefinitions[curStep].ContactTime;
                            statistic.StepCount = curStep + 1;
                        }
                        // Peak force here comes from the data list at the current frame, not from
                        // the step range.
                        statistic.AveragePeakForce = data.AvgPeakForce(_options.CurFrame(statistic.Index));
                        break;
                    }
                default:
                    if (fileList.CanCalculateStatistic() || _options.HowToCalculate == CalculateBy.All ||
                        _options.HowToCalculate == CalculateBy.ForRange)
                    {
                        if (_options.HowToCalculate != CalculateBy.All)
                        {
                            var curFrame = _options.CurFrame(statistic.Index);
                            // Only a mode other than All, ForRange and measurement, with the
                            // current frame inside a step, moves the window one step later.
                            if (curFrame > -1 && curFrame < data.Count && data[curFrame].InStep &&
                                !_options.IsMeasurement && _options.HowToCalculate != CalculateBy.ForRange)
                            {
                                // all Step definitions (if any) are shifted one index down
                                lowerRange++;
                                higherRange++;
                            }
                        }
                        // Example: contact times 0.30, 0.32 and 0.34 give a sum of 0.96 and, after
                        // the division below, 0.32.
                        for (var i = lowerRange; i < higherRange; i++)
                        {
                            statistic.AverageLoadingRate += data.StepDefinitions[i].LoadingRate;
                            statistic.AverageContactTime += data.StepDefinitions[i].ContactTime;
                            statistic.AveragePeakForce += data.StepDefinitions[i].PeakForce;
                            points++;
                        }
                    }
                    else
                    {
                        for (var i = lowerRange; i < higherRange; i++)
                            points++;
                        // Not computable: these stay MyInfinity, undivided.
                        statistic.AverageLoadingRate = Consts.LibConsts.MyInfinity;
                        statistic.AverageContactTime = Consts.LibConsts.MyInfinity;
                        statistic.AveragePeakForce = Consts.LibConsts.MyInfinity;
                    }
                    // This test also catches the not-computable branch, whose peak force is
                    // already MyInfinity. An empty range makes all three averages MyInfinity as
                    // well.
                    if (points > 0 && statistic.AveragePeakForce != Consts.LibConsts.MyInfinity)
                    {
                        statistic.AverageLoadingRate /= points;
                        statistic.AverageContactTime /= points;
                        statistic.AveragePeakForce /= points;
                    }
                    else
                    {
                        statistic.AverageLoadingRate = Consts.LibConsts.MyInfinity;
                        statistic.AverageContactTime = Consts.LibConsts.MyInfinity;
                        statistic.AveragePeakForce = Consts.LibConsts.MyInfinity;
                    }

                    // In All mode the count is the file's total steps; otherwise it is the number
                    // of steps in the range.
                    statistic.StepCount = _options.HowToCalculate == CalculateBy.All ? data.StepCount : points;
                    break;
            }
            if (statistic.Parent.PressureInsteadOfForces && statistic.SensorCount == 1 &&
                statistic.AveragePeakForce != Consts.LibConsts.MyInfinity)
            {
                // Pressure is derived only for a single sensor and only from a real average, by
                // dividing by TotalArea * 1000.
                statistic.AveragePeakPressure = statistic.AveragePeakForce / (statistic.Header.TotalArea * 1000f);
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Sets the combined Cadence from stride counts of one or two sensors. It returns false
        /// when a guard rejects the data, with Cadence left at MyInfinity.
        /// </summary>
        private static Task<bool> CalculateCadence(IFileListClass fileList)
        {

            _statistic.Cadence = Consts.LibConsts.MyInfinity; // default value

            // Returns false in TillCurrent mode and for more than two sensors.
            if (_options.HowToCalculate == CalculateBy.TillCurrent)
            {
                return Task.FromResult(false);
            }

            if (_statistic.Statistics.Length > 2)
            {
                return Task.FromResult(false);
            }

            var st1 = _statistic.Statistics[0];
            // With one sensor both sides refer to the same statistic and data list, so the checks
            // comparing the two sides compare it with itself.
            var st2 = _statistic.Statistics.Length == 2 ? _statistic.Statistics[1] : st1;

            // arrays with different size are not allowed for calculating cadence
            if (_options.HowToCalculate != CalculateBy.ForRange && 
                fileList.InsoleDataDictionary[st1.DeviceName].Count != 0 && fileList.InsoleDataDictionary[st2.DeviceName].Count != 0 &&
                Math.Abs(fileList.InsoleDataDictionary[st1.DeviceName].StepCount - fileList.InsoleDataDictionary[st2.DeviceName].StepCount) > 2)
            {
                // Both lists hold data and their step counts differ by more than 2, outside
                // ForRange.
                return Task.FromResult(false);
            }

            // too short duration didn't allowed
            if ((fileList.MaxTime < fileList.Settings.CadenceOverSecs && _options.HowToCalculate == CalculateBy.All) ||
                (_statistic.MeasurementDuration < fileList.Settings.CadenceOverSecs && _options.HowToCalculate == CalculateBy.ForRange))
            {
                return Task.FromResult(false);
            }

            var tmpLeft = fileList.InsoleDataDictionary[st1.DeviceName];
            var tmpRight = fileList.InsoleDataDictionary[st2.DeviceName];

            // Each call returns a stride count and the time span it covers, using side 0 and side
            // 1. With one sensor both calls read the same data and their counts are added.
            var stepsLeft = st1.GetStrides(tmpLeft, _options, 0, out var TimeStartLeft, out var TimeEndLeft);
            var stepsRight = st2.GetStrides(tmpRight, _options, 1, out var TimeStartRight, out var TimeEndRight);

            var steps = stepsLeft + stepsRight;

            // Stride counts from two non-empty sensors that differ by more than 10 produce no
            // cadence.
            if (st1 != st2 && Math.Abs(stepsLeft - stepsRight) > 10 && tmpLeft.Count > 0 && tmpRight.Count>0) // too different, will be unreliable
            {
                return Task.FromResult(false);
            }
            if (steps < 0)
            {
                return Task.FromResult(false);
            }
            float totalTime = 0;

            // cadence calculation
            if (st1 != st2 && tmpLeft.Count > 0 && tmpRight.Count > 0)
            {
                // Two sensors: the time runs from the earliest start to the latest end.
                totalTime = Math.Max(TimeEndLeft, TimeEndRight) - Math.Min(TimeStartLeft, TimeStartRight);
            }
            else if (st1 == st2 && tmpLeft.Count > 0 && tmpRight.Count > 0)
            {
                // One sensor: both spans are the same list's, so this gives its own span.
                totalTime = Math.Max(TimeEndLeft, TimeEndRight) - Math.Max(TimeStartLeft, TimeStartRight);
            }
            else if (tmpLeft.Count == 0)
            {
                totalTime = TimeEndRight - TimeStartRight;
            }
            else if (tmpRight.Count == 0)
            {
                totalTime = TimeEndLeft - TimeStartLeft;
            }

            if (totalTime > 0)
            {
                // Cadence is steps per 60 units of totalTime: 100 strides over 60 gives 100. A
                // span of zero or less leaves Cadence at MyInfinity while returning true.
                _statistic.Cadence = steps * 60 / totalTime;
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Gives an inclusive step range, or null when the frame bounds should decide. Reads
        /// _options, so Calculate must have set it first.
        /// </summary>
        internal static OurRange GetStepsRange(IGlobalSettings settings, int index)
        {
            int i = _options.CurStep(index);
            if (_options.HowToCalculate == CalculateBy.TillCurrent)
            {
                // TillCurrent covers every step before the current one; with current step 0 this
                // gives (0, -1), which contains nothing.
                return new OurRange(0, i - 1);
            }
            if (_options.HowToCalculate != CalculateBy.LastSteps)
            {
                return null;
            }
            if (i < settings.AveragedCycles)
            {
                return null;
            }
            // Example: current step 10 with AveragedCycles 4 gives (6, 9), the last four steps.
            return new OurRange(i - settings.AveragedCycles, i - 1);
        }
    }
}
