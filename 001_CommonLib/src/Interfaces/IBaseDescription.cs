using CommonLib.Classes;
using System.Xml.Serialization;

namespace CommonLib.Interfaces
{
    /// <summary>
    /// Per-device description on top of the area and zone data from IDescriptionWithAreas.
    /// </summary>
    public interface IBaseDescription: IDescriptionWithAreas
    {
        string DeviceName { get; set; }

        /// <summary>
        /// defines how Compact version visualizes Visus data - 1xhorizontal, 1xvertical, 2x2
        /// </summary>
        byte MultiSensorLayout { get; set; }

        /// <summary>
        /// defines what RepaintInterval value was used for latest measurement
        /// </summary>
        byte TimePerFrame { get; set; }

        string DeviceColorName { get; set; }

        bool IsToggled { get; set; }

        bool IsAveToggled { get; set; }


        /// <summary>
        /// Tells the display whether a total over the device's zones should be shown.
        /// </summary>
        bool NeedShowTotal();
    }
}
