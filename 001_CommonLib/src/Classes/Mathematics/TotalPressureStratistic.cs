/*
 * LowerLimit and UpperLimit here read the global pressure limits; they hide the base members, so
 * they apply only through references of this type.
 */
using CommonLib.Interfaces;

namespace CommonLib.Classes.Mathematics
{
    internal class TotalPressureStratistic : TotalStatistic
    {
        public new float LowerLimit => LibGlobalSettings.Settings.LowerPressureLimit;

        public new float UpperLimit => LibGlobalSettings.Settings.UpperPressureLimit;

        public TotalPressureStratistic(IPdoHeader header)
            : base(header)
        { }

    }
}
