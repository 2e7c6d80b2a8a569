/*
 * Contract for a description that holds a sensor count and type, zones with their areas, a total
 * area and a sync-device flag. It also checks whether all areas are filled.
 */
using CommonLib.Classes;
using System.Xml.Serialization;

namespace CommonLib.Interfaces
{
    public interface IDescriptionWithAreas
    {
        byte SensorCount { get; set; }

        float TotalArea { get; }

        IZone[] Zones { get; set; }

        Area Area { get; }

        byte SensorType { get; set; }

        bool IsSyncDevice { get; }

        bool AreAllAreasFilled();
    }
}
