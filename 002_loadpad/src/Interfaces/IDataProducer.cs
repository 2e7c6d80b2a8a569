/*
 * Takes one IRawMeasurementData packet per Produce call.
 */
namespace loadpad.Interfaces
{
    public interface IDataProducer
    {
        void Produce(IRawMeasurementData rawData);
    }
}
