/*
 * Aggregates statistics over all devices described by one recording header. It creates one
 * SingleStatistic per device description, passes itself as their parent, and combines their start
 * and end times. Threshold, body weight and the limits come from the header, while Foib, Ablt and
 * Cadence start at the MyInfinity sentinel. ProceedDataForXbw can rescale each device's force
 * values by body weight once they are filled in.
 */
using CommonLib.Interfaces;
using System;
using System.Linq;
using System.Text;
using LibConsts = CommonLib.Classes.Constants.LibConsts;
// ReSharper disable InconsistentNaming
// ReSharper disable ConvertToAutoPropertyWhenPossible

namespace CommonLib.Classes.Mathematics
{
    public class TotalStatistic
    {

        private readonly IPdoHeader _header;

        public float BodyWeight => _header.BodyWeight;

        private IDeviceDescription[] _devices;
        /// <summary>
        /// Assigning the device list rebuilds Statistics, discarding earlier results: null for a
        /// null list, otherwise one new SingleStatistic per device with its array index.
        /// </summary>
        internal IDeviceDescription[] Devices
        {
            get
            {
                return _devices;
            }
            private set
            {
                _devices = value;
                Statistics = null;
                if (_devices != null)
                {
                    Statistics = new SingleStatistic[_devices.Length];
                    for (var i = 0; i < _devices.Length; i++)
                    {
                        Statistics[i] = new SingleStatistic(this, _devices[i], i);
                    }
                }

            }
        }
        /// <summary>
        /// The setter does nothing without a header; the getter reads it directly.
        /// </summary>
        public float Threshold
        {
            get
            {
                return _header.Threshold;
            }
            set
            {
                if (_header != null)
                {
                    _header.Threshold = value;
                }
            }
        }
        public double Foib { get; set; }

        /// <summary>
        /// Shows "-" for the sentinel, otherwise the magnitude with two decimals and a side letter:
        /// positive gives L, zero or negative gives R. Example: -3.456 becomes "3.46 R".
        /// </summary>
        public string FoibString
        {
            get
            {
                if (Foib.IsEqual(LibConsts.MyInfinity))
                    return "-";
                return string.Format("{0:F2}", Math.Abs(Foib)) + " " + (Math.Sign(Foib) > 0 ? "L" : "R");
            }
        }
        public double Ablt { get; set; }
        public double Cadence { get; set; }

        /// <summary>
        /// Example: TimeFrom 0.5 s and TimeToAblt 12.5 s give 12.0 s.
        /// </summary>
        public float MeasurementDuration => TimeToAblt - TimeFrom;

        public float TimeFrom
        {
            get
            {
                // Only devices whose header has recorded frames take part; with none, the start is
                // 0.
                var useful = Statistics.Where(s => s.Header.RecordCount > 0);

                if (useful.Any())
                    return useful.Min(s => s.TimeFrom);
                return 0;
            }
        }

        public TimeSpan TimeFromTs => TimeSpan.FromSeconds(TimeFrom);

        /// <summary>
        /// Unlike TimeFrom, these include every device and need a non-empty Statistics array, since
        /// Max throws on an empty sequence.
        /// </summary>
        public float TimeTo => Statistics.Max(s => s.TimeTo);

        public float TimeToAblt => Statistics.Max(s => s.TimeToAblt);

        public TimeSpan TimeToTs => TimeSpan.FromMilliseconds(TimeTo * 1000);

        public TimeSpan TimeToAbltTs => TimeSpan.FromMilliseconds(TimeToAblt * 1000);

        public float LowerLimit => _header.LowerLimit;

        public float UpperLimit => _header.UpperLimit;

        public bool PressureInsteadOfForces => _header.PressureInsteadOfForces;


        public SingleStatistic[] Statistics;

        /// <summary>
        /// Resets only the per-device values; Foib, Ablt and Cadence keep theirs.
        /// </summary>
        public void ClearStatistic()
        {
            foreach (var stat in Statistics)
            {
                stat.Clear();
            }

        }

        /// <summary>
        /// The header must not be null, because its device descriptions are read at once.
        /// </summary>
        public TotalStatistic(IPdoHeader header)
        {
            _header = header;
            Devices = _header.DeviceDescriptions;
            Foib = LibConsts.MyInfinity;
            Ablt = LibConsts.MyInfinity;
            Cadence = LibConsts.MyInfinity;
        }



        /// <summary>
        /// Returns 0 and changes nothing when settings.ForceAsxBW is false. Otherwise it divides
        /// each device's peak force and loading rate by BodyWeight (1400 / 70 = 20), or sets them
        /// to the sentinel when the weight is not positive, and returns 1.
        /// </summary>
        public byte ProceedDataForXbw(IGlobalSettings settings)
        {
            byte result = 0;
            if (!settings.ForceAsxBW)
            {
                return result;
            }

            foreach (var stat in Statistics)
            {
                if (BodyWeight > 0)
                {
                    stat.AveragePeakForce /= BodyWeight;
                    stat.AverageLoadingRate /= BodyWeight;
                }
                else
                {
                    stat.AveragePeakForce = LibConsts.MyInfinity;
                    stat.AverageLoadingRate = LibConsts.MyInfinity;
                }

            }


            result++;
            return result;
        }

        /// <summary>
        /// Prints each device's name and details, then the totals.
        /// </summary>
        public override string ToString()
        {
            var ret = new StringBuilder();

            foreach (var stat in Statistics)
            {
                ret.AppendLine(stat.DeviceName).
                    AppendLine(stat.ToString());

            }

            ret.AppendLine("Threshold=" + Threshold).
                AppendLine("FoibString=" + FoibString).
                AppendLine("Ablt=" + Ablt).
                AppendLine("Cadence=" + Cadence).
                AppendLine("MeasurementDuration=" + MeasurementDuration).
                AppendLine("TimeFromTs=" + TimeFromTs).
                AppendLine("TimeToAblt=" + TimeToAblt).
                AppendLine("TimeToTs=" + TimeToTs).
                AppendLine("LowerLimit=" + LowerLimit).
                AppendLine("UpperLimit=" + UpperLimit);

            return ret.ToString();
        }
    }
}
