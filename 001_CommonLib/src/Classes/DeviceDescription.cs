/*
 * Extends the zone-based description with the device's name, frame time, layout index, total and
 * average display toggles, colour name, side and record count. NeedShowTotal combines the two
 * toggles with a global setting. Equality and hashing add every one of these fields on top of the
 * base comparison.
 */
using CommonLib.Interfaces;
using System;
using System.Collections.Generic;

namespace CommonLib.Classes
{
    /// <summary>
    /// Class that holds description for device entity
    /// </summary>
    public class DeviceDescription : DescriptionWithAreas, IDeviceDescription, IEquatable<DeviceDescription>
    {
        /// <summary>
        /// Model name
        /// </summary>
        public string DeviceName { get; set; }

        /// <summary>
        /// Measurement time
        /// </summary>
        public byte TimePerFrame { get; set; }

        /// <summary>
        /// Set of relative coords to draw anatomyH
        /// </summary>
        public byte MultiSensorLayout { get; set; }

        /// <summary>
        /// Is used to show total toggled
        /// </summary>
        public bool IsToggled { get; set; }

        /// <summary>
        /// Is used to show average toggled
        /// </summary>
        public bool IsAveToggled { get; set; }

        /// <summary>
        /// Name of line/color to select from palette
        /// </summary>
        public virtual string DeviceColorName { get; set; }

        /// <summary>
        /// New descriptions start with no side assigned.
        /// </summary>
        public LeftRightEnum LeftRight { get; set; } = LeftRightEnum.None;

        public int RecordCount { get; set; }

        public DeviceDescription() : base()
        {

        }

        /// <summary>
        /// Reads the global AveragePeakForce setting on every call, so the result can change
        /// without the object changing. With IsToggled false and IsAveToggled true, it returns true
        /// only while that setting is on.
        /// </summary>
        public bool NeedShowTotal()
        {
            return IsToggled || (IsAveToggled && LibGlobalSettings.Settings.AveragePeakForce);
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as DeviceDescription);
        }

        /// <summary>
        /// Calls the base comparison first, so the areas, the zone array and the sensor fields must
        /// match before the device fields are checked; the string fields compare by value.
        /// </summary>
        public bool Equals(DeviceDescription? other)
        {
            return other != null &&
                base.Equals(other) &&
                DeviceName == other.DeviceName &&
                TimePerFrame == other.TimePerFrame &&
                MultiSensorLayout == other.MultiSensorLayout &&
                IsToggled == other.IsToggled &&
                IsAveToggled == other.IsAveToggled &&
                DeviceColorName == other.DeviceColorName &&
                LeftRight == other.LeftRight &&
                RecordCount == other.RecordCount;
        }

        /// <summary>
        /// Folds the base hash and each field into the running value by multiply-and-add, in the
        /// same way as the base class. EqualityComparer gives a null string a hash of 0 rather than
        /// throwing.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = -468753440;
            hashCode = hashCode * -1521134295 + base.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(DeviceName);
            hashCode = hashCode * -1521134295 + TimePerFrame.GetHashCode();
            hashCode = hashCode * -1521134295 + MultiSensorLayout.GetHashCode();
            hashCode = hashCode * -1521134295 + IsToggled.GetHashCode();
            hashCode = hashCode * -1521134295 + IsAveToggled.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(DeviceColorName);
            hashCode = hashCode * -1521134295 + LeftRight.GetHashCode();
            hashCode = hashCode * -1521134295 + RecordCount.GetHashCode();
            hashCode = hashCode * -1521134295 + SensorType.GetHashCode();
            return hashCode;
        }
    }
}
