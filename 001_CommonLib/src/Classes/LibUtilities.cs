/*
 * Logging, time formatting and weight conversion for the library. The app installs its own
 * subclass with InitInstance; until then the base writes to the debug output.
 */
using System;
using System.Diagnostics;
using CommonLib.Interfaces;

namespace CommonLib.Classes
{
    public class LibUtilities : IUtilities
    {
        public static LibUtilities Utility { get; private set; } = new LibUtilities();

        public static void InitInstance(LibUtilities utilities)
        {
            Utility = utilities ?? new LibUtilities();
        }

        public virtual void WriteDebugLog(string message)
        {
            Debug.WriteLine(message);
        }

        public virtual void WriteDebugLog(string message, Exception e)
        {
            Debug.WriteLine(message + " " + e);
        }

        public virtual string FormatTime(TimeSpan value)
        {
            return string.Format("{0:hh\\:mm\\:ss\\:fff}", value);
        }

        /// <summary>
        /// Weights go through kilograms: 9.81 N or 2.2046 lbs make one kg.
        /// </summary>
        public virtual float ConvertWeight(float value, WeightUnits unitsFrom, WeightUnits unitsTo)
        {
            return (float)Math.Round(value / PerKilogram(unitsFrom) * PerKilogram(unitsTo), 3);
        }

        private static float PerKilogram(WeightUnits units) => units switch
        {
            WeightUnits.N => 9.81f,
            WeightUnits.lbs => 2.2046f,
            _ => 1f
        };
    }
}
