/*
 * Keeps the raw parcel bytes in RawData; its force and service overrides are empty, so this class
 * decodes nothing itself.
 */
using loadpad.Interfaces;

namespace loadpad.Classes
{
    public class ObmRawMeasurementData : RawMeasurementData
    {
        public byte[] RawData { get; set; }

        public ObmRawMeasurementData(byte[] rawData, IBleDevice device):base(rawData, device)
        {
            RawData = rawData;
        }

        protected override void ProceedForces(byte[] rawData, IBleDevice device)
        {
        }

        protected override void ProceedService(byte[] rawData, IBleDevice device)
        {
        }
    }
}
