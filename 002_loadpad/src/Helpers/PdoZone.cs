/*
 * A zone whose colour exists both as a Color and as an optional name string. Save and Load store
 * the colour, name and area under settings keys built from a prefix and the zone index.
 */
using CommonLib.Classes;
using CommonLib.Interfaces;
using loadpad.Interfaces;
using Plugin.Settings.Abstractions;
using Xamarin.Forms;

namespace loadpad.Helpers;

public class PdoZone : Zone, IPdoZone, IZone
{
    public override string ColorName
    {
        get
        {
            // With no name set, the name is derived from ZoneColor as hex.
            if (base.ColorName == null)
            {
                return Utilities.GetHexColor(ZoneColor);
            }

            return base.ColorName;
        }
        set
        {
            base.ColorName = value;
            // A blank name is stored but leaves ZoneColor unchanged.
            if (!string.IsNullOrWhiteSpace(value))
            {
                ZoneColor = Color.FromHex(value.RemoveAlphaChannel());
            }
        }
    }

    public Color ZoneColor { get; set; }

    public PdoZone()
    {
        base.IsToggled = true;
    }

    public void Save(ISettings settings, string prefix, int i)
    {
        // With prefix P and index 2, the keys are PArea[2]Color, PAreaNames[2] and PAreaArea[2];
        // Load needs the same prefix and index. The colour is saved as its ColorTable position.
        string key = prefix + string.Format("Area[{0}]Color", i);
        settings.Remove(key);
        settings.AddOrUpdateValue(key, ColorTable.GetColorPosition(ZoneColor));
        settings.AddOrUpdateValue(prefix + string.Format("AreaNames[{0}]", i), base.Name);
        settings.AddOrUpdateValue(prefix + string.Format("AreaArea[{0}]", i), base.Area.ValueM);
    }

    public void Load(ISettings settings, string prefix, int i)
    {
        int colorPosition = settings.GetValueOrDefault(prefix + string.Format("Area[{0}]Color", i), -1);
        ZoneColor = ColorTable.TryReadColor(colorPosition);
        // Missing name or area keys leave the current values in place, since the defaults NoData
        // and -1 are treated as absent; a missing colour still passes -1 to TryReadColor.
        string areaName = settings.GetValueOrDefault(prefix + string.Format("AreaNames[{0}]", i), Consts.NoData);
        if (areaName != Consts.NoData)
        {
            base.Name = areaName;
        }

        float area = settings.GetValueOrDefault(prefix + string.Format("AreaArea[{0}]", i), -1f);
        if (area != -1f)
        {
            base.Area.ValueM = area;
        }
    }
}
