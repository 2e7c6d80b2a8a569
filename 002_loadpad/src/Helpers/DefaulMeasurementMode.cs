/*
 * Default measurement mode setting, with Ask as the zero default value.
 */
namespace loadpad.Helpers
{
    public enum DefaulMeasurementMode
    {
        Ask,
        Obm,
        Stream
    }
}
