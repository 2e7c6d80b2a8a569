/*
 * Builds MeasurementData frames for one side, either timed from the device's frame counter, one
 * scan period after an earlier frame, or at a given time. Each way increments the device's
 * TotalFramesCount, the state they all share.
 */
using System;
using CommonLib.Classes;
using CommonLib.Interfaces;
using loadpad.Interfaces;

namespace loadpad.Helpers;

/// <summary>
/// The ways the app makes a MeasurementData from its devices' parcels; each counts the frame on the
/// device.
/// </summary>
public static class MeasurementDataFactory
{
    public static MeasurementData Create(IRawMeasurementData rawData, bool isRecovered)
    {
        // The time comes from the count before the increment below: with 50 frames counted and a
        // period of 20, this frame sits at 50 * 20 / 1000 = 1.0.
        var data = new MeasurementData(rawData.Device.LeftRight)
        {
            CurrentTime = (float)rawData.Device.TotalFramesCount * (float)rawData.Device.StoredScanPeriod / 1000f,
            CurrentParcelNumber = rawData.CurrentParcelNumber,
            IsRecovered = isRecovered,
            IsService = rawData.IsService
        };
        rawData.Device.TotalFramesCount++;
        data.FillForcesInDroppedFrame(rawData.Device.SensorCount);
        return data;
    }

    public static MeasurementData Create(IMeasurementData raw, bool isRecovered, IRawMeasurementData rawData, byte length)
    {
        // One period after the earlier frame, rounded to three decimals: 1.234 plus 20 / 1000
        // gives 1.254.
        var data = new MeasurementData(raw.LeftRight)
        {
            CurrentTime = (float)Math.Round((float)(raw.CurrentTime + rawData.Device.StoredScanPeriod / 1000.0), 3),
            CurrentParcelNumber = rawData.CurrentParcelNumber,
            IsRecovered = isRecovered,
            IsService = raw.IsService
        };
        rawData.Device.TotalFramesCount++;
        data.FillForcesInDroppedFrame(length);
        return data;
    }

    public static MeasurementData Create(IMeasurementData raw, IBleDevice device, float time, bool isRecovered = false)
    {
        var data = new MeasurementData(raw.LeftRight)
        {
            CurrentTime = time,
            IsService = false,
            IsRecovered = isRecovered
        };
        device.TotalFramesCount++;
        // Recovered frames take the dropped-frame fill; the others copy the raw frame's forces.
        if (isRecovered)
        {
            data.FillForcesInDroppedFrame(device.SensorCount);
        }
        else
        {
            data.CopyForces(raw.GetForces());
        }

        return data;
    }
}
