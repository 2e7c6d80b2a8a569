using loadpad.Interfaces;

namespace loadpad.Classes
{
    /// <summary>
    /// One parcel notified by a device. A service parcel answers a command: five bytes whose
    /// bytes 1 and 2 are 0xFF (a scale no force parcel has) and whose bytes 3 and 4 hold the
    /// response code, little endian. Any other parcel carries forces.
    /// </summary>
    public abstract class RawMeasurementData : IRawMeasurementData
    {
        public const int ServiceParcelLength = 5;

        public byte CurrentParcelNumber { get; set; }

        public IBleDevice Device { get; set; }

        public float[] Forces { get; set; } = new float[0];

        public bool IsService { get; set; }

        public short ResponceCode { get; set; }

        protected RawMeasurementData(byte[] rawData, IBleDevice device)
        {
            Device = device;
            IsService = rawData.Length == ServiceParcelLength && rawData[1] == 0xFF && rawData[2] == 0xFF;
            if (IsService)
            {
                CurrentParcelNumber = rawData[0];
                ResponceCode = (short)(rawData[3] | (rawData[4] << 8));
                ProceedService(rawData, device);
            }
            else
            {
                ProceedForces(rawData, device);
            }
        }

        protected abstract void ProceedService(byte[] rawData, IBleDevice device);

        protected abstract void ProceedForces(byte[] rawData, IBleDevice device);
    }
}
