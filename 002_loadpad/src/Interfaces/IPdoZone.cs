/*
 * Adds a settable zone colour to the shared IZone contract.
 */
using Xamarin.Forms;
using CommonLib.Interfaces;

namespace loadpad.Interfaces
{
    public interface IPdoZone : IZone
    {
        Color ZoneColor { get; set; }
    }
}
