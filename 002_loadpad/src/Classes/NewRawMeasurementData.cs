/*
 * Parses a force packet. Byte 0 is the parcel number, bytes 1–2 form a little-endian 16-bit signed
 * scale, and each remaining byte yields one force. Service packets produce no data here.
 */
using CommonLib.Interfaces;

namespace loadpad.Classes
{
    using loadpad.Helpers;
    using loadpad.Interfaces;
    using System;

    public class NewRawMeasurementData : RawMeasurementData
    {
        public NewRawMeasurementData(byte[] rawData, IBleDevice device)
            : base(rawData, device)
        {
        }

        protected override void ProceedService(byte[] rawData, IBleDevice device)
        {
        }

        protected override void ProceedForces(byte[] rawData, IBleDevice device)
        {
            CurrentParcelNumber = rawData[0];
            var mult = device.Multiplier;
            var iMult = (short)(rawData[1] + (rawData[2] << 8)) * mult;
            Forces = new float[rawData.Length - 3];
            for (var i = 0; i < rawData.Length - 3; i++)
            {
                // Example: scale bytes 0x10, 0x00 give 16; with Multiplier 1, iMult is 16, and a
                // raw byte of 125 gives 125*16/250 = 8.0. Forces are rounded to one decimal only
                // when the multiplier is above 2.5.
                Forces[i] = (float)(rawData[i + 3] * iMult) / 250;
                if (mult > 2.5)
                    Forces[i] = (float)Math.Round(Forces[i], 1);
            }
        }
    }
}
