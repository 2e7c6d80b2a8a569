using CommonLib.Classes;
using LargeList;
using System;
using System.Collections.Generic;
using System.Threading;

namespace CommonLib.Interfaces
{
    /// <summary>
    /// A list of samples of type T.
    /// </summary>
    public interface IDataList<T>
    {
    }

    /// <summary>
    /// Samples of one device, kept in a thread-safe large list together with step, stride and drop
    /// statistics.
    /// </summary>
    public interface IDataList : IDataList<IMeasurementData>, IThreadSafeList<IMeasurementData>
    {
        /// <summary>
        /// Owner
        /// </summary>
        IFileListClass Owner { get; set; }

        /// <summary>
        /// For description of measurement
        /// </summary>
        IBaseDescription Description { get; set; }

        /// <summary>
        /// time after last step was completed
        /// </summary>
        float LastTimerAfterStep { get; }

        /// <summary>
        /// Latest sample time; MaxTimeTS and MaxTimeTSstring are derived from it.
        /// </summary>
        float MaxTime { get; set; }

        /// <summary>
        /// MaxTime Timespan format
        /// </summary>
        TimeSpan MaxTimeTS { get; }

        /// <summary>
        /// MaxTime string Representation
        /// </summary>
        string MaxTimeTSstring { get; }

        /// <summary>
        /// Earliest sample time still held, which can grow after RemoveOverTimeInternal trims old
        /// items.
        /// </summary>
        float MinTime { get; }

        /// <summary>
        /// Steps quantity
        /// </summary>
        int StepCount { get; set; }

        /// <summary>
        /// Steps for current fileContet
        /// </summary>
        List<IStepDefinition> StepDefinitions { get; set; }

        /// <summary>
        /// Strides quantity
        /// </summary>
        int StrideCount { get; set; }

        /// <summary>
        /// sum for future
        /// </summary>
        double SumForFTI { get; set; }

        /// <summary>
        /// Drop quantity
        /// </summary>
        int DropQty { get; set; }

        /// <summary>
        /// Share of dropped samples derived from DropQty.
        /// </summary>
        float DropQtyPercent { get; }

        /// <summary>
        /// Force of the most recently added sample.
        /// </summary>
        float LastForce { get; set; }

        /// <summary>
        /// Highest force seen, used for scaling and statistics.
        /// </summary>
        float MaxForce { get; set; }

        /// <summary>
        /// Force level used to decide whether a sample is in a step, compared through
        /// IMeasurementData.IsOverThreshold.
        /// </summary>
        float Threshold { get; }


        /// <summary>
        /// Adds item to Parent or it's cloned to AccVSparentClones
        /// </summary>
        /// <param name="item">object to add</param>
        void Add(ref IMeasurementData item);

        /// <param name="index">measure index</param>
        /// <returns>Average peak force</returns>
        double AvgPeakForce(long index);

        /// <summary>
        /// Calculates _lastTimerAfterStep in this mehtod
        /// </summary>
        void FinalizeStatistic();

        /// <summary>
        /// Method finds item by time
        /// </summary>
        /// <param name="time">search criteria</param>
        /// <returns>result of search</returns>
        IMeasurementData FindItemByTime(float time);

        /// <summary>
        /// Index form of FindItemByTime, for callers that need a position rather than the item.
        /// </summary>
        int FindItemIndexByTime(float time);

        /// <summary>
        /// For Drawing purposes only
        /// </summary>
        float GetForceForDisplay(long index);

        /// <summary>
        /// Maps a sample index to the number of the step that contains it.
        /// </summary>
        int GetStepNumber(int index);


        /// <summary>
        /// This method makes DataList independent of outside dependancies. Also, it clears out all
        /// static classes too
        /// </summary>
        void Init();

        /// <summary>
        /// Is index is a maxRecord
        /// </summary>
        /// <param name="index">record index</param>
        bool IsLastFrame(int index);


        /// <summary>
        /// Takes the item by reference so the implementation may replace the caller's instance.
        /// </summary>
        void ProceedOutItem(ref IMeasurementData item);


        /// <summary>
        /// Declared here as well as in IThreadSafeList so callers through IDataList get this list's
        /// own removal.
        /// </summary>
        bool Remove(IMeasurementData item);

        /// <summary>
        /// Only for WrappedArray because we can loose MockData in this case
        /// </summary>
        /// <param name="index">item index</param>
        void RemoveAt(int index);

        /// <summary>
        /// removes all items older than parameter
        /// </summary>
        /// <param name="measurementDuration">age of measurments that we need preserve</param>
        void RemoveOverTimeInternal(TimeSpan measurementDuration);

        /// <summary>
        /// Only for WrappedArray because we can loose MockData in this case
        /// </summary>
        void RemoveRange(int index, int count);

        /// <summary>
        /// get approximate value of measurement
        /// </summary>
        /// <param name="index">index with decimals</param>
        double GetExactForceValue(double index);

        /// <summary>
        /// Some partial Recalculation Operations are done on MultiMeasurement Screen,resulting in Totals being wrong
        /// </summary>
        void Recalculate(CancellationToken mtoken = default(CancellationToken));

        /// <summary>
        /// Value for one zone at one sample, possibly shaped differently when drawn as a bar.
        /// </summary>
        float GetValueForDisplay(long dataIndex, int zoneIndex, bool forBar = false);

        /// <summary>
        /// for events that can catch measurement when we pressed Stop button (mostly Vibration feedback) we need to trim excess data
        /// </summary>
        void TrimBadData();
    }
}
