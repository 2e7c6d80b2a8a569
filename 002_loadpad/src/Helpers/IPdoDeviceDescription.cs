/*
 * Extends IDeviceDescription with a settable total colour and a read-only PdoZone array.
 */
using Xamarin.Forms;
using CommonLib.Interfaces;

namespace loadpad.Helpers
{
    public interface IPdoDeviceDescription : IDeviceDescription
    {
        Color TotalColor { get; set; }
        PdoZone[] PdoZones { get; }
    }
}
