using System.Collections.Generic;
using System.Linq;
using CommonLib.Classes;
using loadpad.Helpers;

namespace loadpad.Acceleration
{
    /// <summary>
    /// The phone's accelerometer samples of a measurement, kept in FileListClass.FLC.AccValues,
    /// and the acceleration range of a cut.
    /// </summary>
    public class AccelerationClass
    {
        /// <summary>
        /// First and last acceleration sample of the cut, or -1 without a cut.
        /// </summary>
        public static long startCutLine = -1;
        public static long stopCutLine = -1;

        /// <summary>
        /// A copy of the samples as they are now.
        /// </summary>
        public List<AccelerationValue> CloneAcc() => FileListClass.FLC.AccValues.Clone();

        /// <summary>
        /// The time of the last sample in milliseconds, 0 without samples.
        /// </summary>
        public static long GetLastTimeStamp()
        {
            var values = FileListClass.FLC.AccValues;
            return values == null || values.Count == 0 ? 0 : (long)(values.Last().time * 1000);
        }

        /// <summary>
        /// Adds a sample of the phone's accelerometer (m/s², stored in tenths as the backup file
        /// does) at the time in seconds.
        /// </summary>
        public static void AddAndroidValues(float x, float y, float z, double time)
        {
            FileListClass.FLC.AccValues?.Add(new AccelerationValue(x / 10, y / 10, z / 10, (float)time));
        }
    }
}
