/*
 * Decodes one parcel of the older format: byte 0 is the parcel number, bytes 3-4 a little-endian
 * mask of resolution flags, and each byte from 5 on is one force value.
 */
using loadpad.Interfaces;

namespace loadpad.Classes
{
    public class OldRawMeasurementData : RawMeasurementData
    {
        private short _resolutionFlags;

        public OldRawMeasurementData(byte[] rawData, IBleDevice device) : base(rawData, device)
        {
        }

        protected override void ProceedService(byte[] rawData, IBleDevice device)
        {
        }

        protected override void ProceedForces(byte[] rawData, IBleDevice device)
        {
            CurrentParcelNumber = rawData[0];
            _resolutionFlags = (short)(rawData[3] + (rawData[4] << 8));

            double multiplier = device.Multiplier;

            Forces = new float[rawData.Length - 5];
            for (var i = 5; i < rawData.Length; i++)
            {
                double factor;
                // Flag bit i-5 picks the scale for force byte i: clear gives 5/multiplier, set
                // gives 10/multiplier, so a raw 100 with multiplier 2 becomes 250 or 500.
                if ((short)(_resolutionFlags & (1 << (i - 5))) == 0)
                {
                    factor = 5d / multiplier;
                }
                else
                {
                    factor = 10d / multiplier;
                }
                Forces[i - 5] = (float)(rawData[i] * factor);
            }
        }
    }
}
