/*
 * Factory that builds an IBleDevice for an id, given its owning NovelDevicesList.
 */
namespace loadpad.Interfaces
{
    public interface IBleDeviceCreator
    {
        IBleDevice CreateDevice(NovelDevicesList owner, string id);
    }
}
