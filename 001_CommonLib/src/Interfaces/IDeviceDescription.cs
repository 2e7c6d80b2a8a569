/*
 * Adds the device's side and a record count to the base description.
 */
using CommonLib.Classes;

namespace CommonLib.Interfaces
{
    public interface IDeviceDescription: IBaseDescription
    {
        LeftRightEnum LeftRight { get; set; }
        int RecordCount { get; set; }
    }
}
