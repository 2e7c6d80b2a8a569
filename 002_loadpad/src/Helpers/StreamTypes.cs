/*
 * Kinds of measurement stream held in IBleDevice.StreamType; Stream is zero.
 */
namespace loadpad.Helpers
{
    public enum StreamTypes
    {
        Stream,
        StreamFlash,
        Flash,
        PartialStream
    }
}
