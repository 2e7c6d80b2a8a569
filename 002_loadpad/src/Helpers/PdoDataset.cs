/*
 * Holds the session-wide PDO header as the static instance PD, with one PdoDeviceDescription per
 * device. Init replaces the whole description array, and GetNearestTime snaps a time to the first
 * device's frame grid.
 */
using System;
using System.Linq;
using CommonLib.Classes;
using CommonLib.Classes.Mathematics;
using CommonLib.Interfaces;

namespace loadpad.Helpers;

public class PdoDataset : PdoHeader
{
    public static PdoDataset PD = new PdoDataset();

    public new IPdoDeviceDescription[]? PdoDeviceDescriptions
    {
        get
        {
            // Builds a new array on each read; any element that is not an IPdoDeviceDescription
            // makes Cast throw InvalidCastException.
            return base.DeviceDescriptions?.Cast<IPdoDeviceDescription>().ToArray();
        }
        set
        {
            base.DeviceDescriptions = value;
        }
    }

    public override float Threshold
    {
        get
        {
            // The stored field is overwritten on every read with the setting for the last
            // calculation source, so a value set earlier is not what the getter returns.
            threshold = ((base.LastOperation == CalculationType.FromMeasure) ? LibGlobalSettings.Settings.LowerThresholdMeasure : LibGlobalSettings.Settings.LowerThresholdFile);
            return threshold;
        }
        set
        {
            threshold = value;
        }
    }

    public override int DevicesCount
    {
        get
        {
            if (base.DeviceDescriptions == null)
            {
                return 0;
            }

            return base.DeviceDescriptions.Length;
        }
        set
        {
            Init(value);
        }
    }

    public override void ClearDeviceDescriptions()
    {
        base.DeviceDescriptions = null;
    }

    public void Init(int count)
    {
        ClearDeviceDescriptions();
        // A count of 0 leaves the descriptions null, so DevicesCount reads 0.
        if (count == 0)
        {
            return;
        }

        base.DeviceDescriptions = new PdoDeviceDescription[count];
        for (int i = 0; i < count; i++)
        {
            base.DeviceDescriptions[i] = new PdoDeviceDescription();
        }
    }

    public double GetNearestTime(double time)
    {
        try
        {
            // A null array passes this check and fails on the index below; the catch then returns
            // the time unchanged.
            if (base.DeviceDescriptions?.Length == 0)
            {
                return 0.0;
            }

            if (base.DeviceDescriptions[0] == null)
            {
                return 0.0;
            }

            byte timePerFrame = base.DeviceDescriptions[0].TimePerFrame;
            if (timePerFrame == 0)
            {
                return time;
            }

            // Rounds to whole milliseconds, then integer division floors the result to a multiple
            // of the frame period. For example, 1.2374 s with 10 ms frames gives 1237, then 123,
            // then 1230, so the result is 1.23 s.
            return ((int)Math.Round(time * 1000.0) / timePerFrame * timePerFrame) / 1000.0;
        }
        catch
        {
            return time;
        }
    }
}
