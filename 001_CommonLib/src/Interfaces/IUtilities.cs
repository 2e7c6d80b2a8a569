/*
 * Helpers that write debug log lines, with or without an exception, format a TimeSpan as text and
 * convert weights between WeightUnits.
 */
#region Using

using System;

#endregion

namespace CommonLib.Interfaces
{
    public interface IUtilities
    {
        void WriteDebugLog(string message);
        void WriteDebugLog(string message, Exception e);
        string FormatTime(TimeSpan value);
        
        float ConvertWeight(float value, CommonLib.Classes.WeightUnits unitsFrom, CommonLib.Classes.WeightUnits unitsTo);
    }
}
