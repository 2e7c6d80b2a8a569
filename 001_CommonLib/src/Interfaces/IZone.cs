/*
 * A named zone with a colour name, a toggle flag and its Area.
 */
using CommonLib.Classes;
using System.Xml.Serialization;

namespace CommonLib.Interfaces
{
    public interface IZone
    {
        string Name { get; set; }

        string ColorName { get; set; }

        bool IsToggled { get; set; }

        Area Area { get; set; }
    }
}
