/*
 * Nests three enums in the partial MainPageSecondTry class, each with explicit integer values
 * starting at zero.
 */
namespace loadpad
{
    public partial class MainPageSecondTry
    {
        /// <summary>
        /// None is 0, so an unassigned field of this type reads as None.
        /// </summary>
        internal enum ForceReceiveTypes
        {
            None = 0,
            BipedalCalibration = 1,
            TestBeforeOBM = 2,
        }

        public enum Orientation
        {
            Portrait = 0,
            Landscape = 1,
        }

        /// <summary>
        /// Values run from 0 to 12 with no gaps, and ButtonPressed is the default value.
        /// </summary>
        public enum StopMeasurementReason
        {
            ButtonPressed = 0,
            MaxTimeReached = 1,
            ConnectionLost = 2,
            BadMtu = 3,
            PhoneBatteryLow = 4,
            SilentCheck = 5,
            CorruptedData = 6,
            BipedalCalibration = 7,
            ErrorOccured = 8,
            NeedToResend = 9,
            ServiceNotStarted = 10,
            RadioModuleError = 11,
            DisbalanceError = 12,
        }
    }
}
