/*
 * Describes one PDO device: six PdoZone zones created up front, the device colour held as a Color
 * and exposed as a hex string, and a record length equal to the sensor count.
 */
using CommonLib.Classes;
using CommonLib.Interfaces;
using Xamarin.Forms;

namespace loadpad.Helpers;

public class PdoDeviceDescription : DeviceDescription, IPdoDeviceDescription, IDeviceDescription, IBaseDescription, IDescriptionWithAreas
{
    public Color TotalColor { get; set; }

    public override IZone[] Zones { get; set; }

    /// <summary>
    /// Null when Zones holds an array whose runtime type is not PdoZone[], even if every element is
    /// a PdoZone.
    /// </summary>
    public PdoZone[]? PdoZones => Zones as PdoZone[];

    public byte RecordLength()
    {
        return SensorCount;
    }

    public override string DeviceColorName
    {
        get
        {
            return Utilities.GetHexColor(TotalColor);
        }
        set
        {
            TotalColor = Color.FromHex(value.RemoveAlphaChannel());
        }
    }

    public PdoDeviceDescription()
    {
        Zones = new PdoZone[6];
        for (int i = 0; i < Zones.Length; i++)
        {
            Zones[i] = new PdoZone();
        }

        base.IsToggled = true;
        base.IsAveToggled = true;
    }
}
