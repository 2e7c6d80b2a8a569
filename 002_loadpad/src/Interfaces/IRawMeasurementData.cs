/*
 * One received packet: parcel number, source device, force values, service flag and response code.
 */
namespace loadpad.Interfaces
{
    public interface IRawMeasurementData
    {
        byte CurrentParcelNumber { get; set; }

        IBleDevice Device { get; set; }

        float[] Forces { get; set; }

        bool IsService { get; set; }

        short ResponceCode { get; set; }
    }
}
