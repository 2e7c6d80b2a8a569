using System;
using System.Linq;
using CommonLib.Classes.Mathematics;
using CommonLib.Interfaces;

namespace CommonLib.Classes
{
    /// <summary>
    /// Header of a recording: the file-wide values and one description per device.
    /// </summary>
    public class PdoHeader : IPdoHeader
    {
        protected float threshold;

        public CalculationType LastOperation { get; set; }

        public IDeviceDescription[] DeviceDescriptions { get; set; } = new IDeviceDescription[0];

        public string Filename { get; set; }

        public string Comment { get; set; }

        public char Kennung { get; set; }

        public string AddKennung { get; set; }

        public float MotionTimePerFrame { get; set; }

        public float UpperLimit { get; set; }

        public float LowerLimit { get; set; }

        public int CadenceOverSecs { get; set; }

        public int MaxCycle { get; set; }

        public int MinCycle { get; set; }

        public virtual float Threshold
        {
            get => threshold;
            set => threshold = value;
        }

        public float BodyWeight { get; set; }

        /// <summary>
        /// Setting the count replaces the descriptions with that many new ones.
        /// </summary>
        public virtual int DevicesCount
        {
            get => DeviceDescriptions?.Length ?? 0;
            set
            {
                ClearDeviceDescriptions();
                DeviceDescriptions = new IDeviceDescription[value];
                for (var i = 0; i < value; i++)
                {
                    DeviceDescriptions[i] = new DeviceDescription();
                }
            }
        }

        public bool PressureInsteadOfForces { get; set; }

        public AreaUnits AreaUnits { get; set; }

        /// <summary>
        /// The longest device recording: its record count times its frame time.
        /// </summary>
        public TimeSpan MeasurementTime => TimeSpan.FromMilliseconds(DeviceDescriptions == null || DeviceDescriptions.Length == 0
            ? 0
            : DeviceDescriptions.Max(d => d == null ? 0.0 : (double)d.RecordCount * d.TimePerFrame));

        public DateTime StartMeasurementTime { get; set; }

        public virtual void ClearDeviceDescriptions()
        {
            DeviceDescriptions = new IDeviceDescription[0];
        }
    }
}
