/*
 * Describes a device by its sensor zones: a new instance holds six zones, and SensorCount says how
 * many of them are in use. TotalArea and AreAllAreasFilled walk only the first SensorCount zones,
 * and Area is simply the first zone's area. A sync device, marked by a sensor type of 222, skips
 * both area checks. Equality compares the area fields and the sensor fields.
 */
using CommonLib.Interfaces;
using System;
using System.Collections.Generic;

namespace CommonLib.Classes
{
    public class DescriptionWithAreas : IDescriptionWithAreas, IEquatable<DescriptionWithAreas>
    {
        public Area Area => Zones[0].Area;

        public virtual IZone[] Zones { get; set; }

        public virtual byte SensorCount { get; set; }

        public byte SensorType { get; set; }

        /// <summary>
        /// Sums the zone areas in square metres over the first SensorCount zones; for example,
        /// three zones of 0.1, 0.2 and 0.3 give 0.6. A single sensor reads zone 0 directly, a count
        /// of zero gives 0, and SensorCount must not exceed Zones.Length.
        /// </summary>
        public float TotalArea
        {
            get
            {
                if (IsSyncDevice)
                {
                    return 1;
                }

                if (SensorCount == 1)
                {
                    return Area.ValueM;
                }

                float area = 0;

                for (int i = 0; i < SensorCount; i++)
                {
                    area += Zones[i].Area.ValueM;
                }

                return area;
            }
        }

        public bool IsSyncDevice => SensorType == 222;

        public DescriptionWithAreas()
        {
            Zones = new Zone[6];

            for (int i = 0; i < Zones.Length; i++)
            {
                Zones[i] = new Zone();
            }
        }

        /// <summary>
        /// A single sensor must have a positive area; with more sensors, each zone in use must be
        /// non-zero, and a count of zero passes.
        /// </summary>
        public bool AreAllAreasFilled()
        {
            if (IsSyncDevice)
            {
                return true;
            }

            if (SensorCount == 1)
            {
                return Area.Value > 0;
            }

            for (var zoneIndx = 0; zoneIndx < SensorCount; zoneIndx++)
            {
                if (Zones[zoneIndx].Area.Value == 0)
                {
                    return false;
                }
            }

            return true;
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as DescriptionWithAreas);
        }

        /// <summary>
        /// Zones is compared by array reference, so two descriptions built separately are unequal
        /// even when their zone areas match.
        /// </summary>
        public bool Equals(DescriptionWithAreas? other)
        {
            return other != null &&
                   EqualityComparer<Area>.Default.Equals(Area, other.Area) &&
                   EqualityComparer<IZone[]>.Default.Equals(Zones, other.Zones) &&
                   SensorCount == other.SensorCount &&
                   TotalArea == other.TotalArea &&
                   SensorType == other.SensorType;
        }

        public override int GetHashCode()
        {
            int hashCode = 974797302;
            hashCode = hashCode * -1521134295 + EqualityComparer<Area>.Default.GetHashCode(Area);
            hashCode = hashCode * -1521134295 + EqualityComparer<IZone[]>.Default.GetHashCode(Zones);
            hashCode = hashCode * -1521134295 + SensorCount.GetHashCode();
            hashCode = hashCode * -1521134295 + TotalArea.GetHashCode();
            hashCode = hashCode * -1521134295 + SensorType.GetHashCode();
            return hashCode;
        }
    }
}
