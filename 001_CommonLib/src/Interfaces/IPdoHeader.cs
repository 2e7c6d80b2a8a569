/*
 * Contract for a measurement file header. It holds the last calculation kind, per-device
 * descriptions, file name and comment, Kennung and AddKennung, frame timing, limits, cycle and
 * threshold values, body weight, device count, pressure mode and area units. StartMeasurementTime
 * can be set, while MeasurementTime can only be read as a TimeSpan.
 */
using CommonLib.Classes;
using CommonLib.Classes.Mathematics;
using System;
using System.Xml.Serialization;

namespace CommonLib.Interfaces
{
    public interface IPdoHeader
    {
        CalculationType LastOperation { get; set; }

        IDeviceDescription[] DeviceDescriptions { get; set; }

        string Filename { get; set; }

        string Comment { get; set; }

        char Kennung { get; set; }

        string AddKennung { get; set; }

        float MotionTimePerFrame { get; set; }

        /// <summary>
        /// IGlobalSettings declares properties with the same names (limits, CadenceOverSecs,
        /// cycles, BodyWeight, PressureInsteadOfForces, AreaUnits), so a header keeps its own
        /// values apart from the settings.
        /// </summary>
        float UpperLimit { get; set; }

        float LowerLimit { get; set; }

        int CadenceOverSecs { get; set; }

        int MaxCycle { get; set; }

        int MinCycle { get; set; }

        float Threshold { get; set; }

        float BodyWeight { get; set; }

        int DevicesCount { get; set; }

        bool PressureInsteadOfForces { get; set; }

        AreaUnits AreaUnits { get; set; }

        /// <summary>
        /// as TimeSpan
        /// </summary>
        TimeSpan MeasurementTime { get; }

        /// <summary>
        /// as DateTime
        /// </summary>
        DateTime StartMeasurementTime { get; set; }

        void ClearDeviceDescriptions();
    }
}
