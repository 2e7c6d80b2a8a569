/*
 * Holds app-wide settings values and the GUIDs of the Bluetooth LE services and characteristics
 * the app works with. It also holds two lookup tables that map those GUIDs to display names. The
 * standard GUIDs are 16-bit Bluetooth SIG numbers expanded into the Bluetooth base UUID form,
 * while the custom service and characteristics share their last four groups with
 * NovelLoadsolDevice. The static constructor fills both tables the first time any member of the
 * class is touched. It runs after all field initializers, so the GUID fields are already parsed
 * when they are used as keys.
 */
using System.Collections.Generic;
using System;

namespace loadpad
{
    static public class Consts
    {
        public static string LogTag = "loadsol debug";
        public static string ProgramCaption = "loadsol";
        public static string NovelLoadsolDevice = "8987814b-0938-403f-a6b0-7bfdab26629b";
        public static int ConnectionTimeoutInSecs = 12;
        public static string FileInfoDelimiter = "^^^";
        /// <summary>
        /// 24 * 60 * 60 = 86400, the number of seconds in 24 hours.
        /// </summary>
        public static int MaxMeasurementTime = 24 * 60 * 60;//24 hours

        /// <summary>
        /// 15 * 1000 = 15000. As a const, this value is copied into callers at compile time, unlike
        /// the static fields around it.
        /// </summary>
        public const int ScanningInterval = 15 * 1000;
        
        /// <summary>
        /// Keyed by service GUID and filled only in the static constructor; HasName does not look
        /// in this table.
        /// </summary>
        public static Dictionary<Guid, string> services = new Dictionary<Guid, string>();
        /// <summary>
        /// Holds both the custom and the standard characteristic names, and also the descriptor
        /// GUID ClientCharacteristicConfig.
        /// </summary>
        public static Dictionary<Guid, string> commonCharacteristics = new Dictionary<Guid, string>();

        #region Services defined

        public static Guid ClientCharacteristicConfig = Guid.Parse("00002902-0000-1000-8000-00805f9b34fb");
        public static Guid ServiceDeviceInfo = Guid.Parse("0000180a-0000-1000-8000-00805f9b34fb");
        public static Guid ServiceBattery = Guid.Parse("0000180f-0000-1000-8000-00805f9b34fb");
        public static Guid ServiceGenericInformation = Guid.Parse("00001800-0000-1000-8000-00805f9b34fb");
        public static Guid ServiceGenericAttribute = Guid.Parse("00001801-0000-1000-8000-00805f9b34fb");
        public static Guid NovelPedopedService = Guid.Parse("89870500-0938-403f-a6b0-7bfdab26629b");

        #endregion

        #region Characteristics defined

        public static Guid ManufacturerName = Guid.Parse("00002a29-0000-1000-8000-00805f9b34fb");
        public static Guid SystemId = Guid.Parse("00002a23-0000-1000-8000-00805f9b34fb");
        public static Guid ModelNumber = Guid.Parse("00002a24-0000-1000-8000-00805f9b34fb");
        public static Guid SerialNumber = Guid.Parse("00002a25-0000-1000-8000-00805f9b34fb");
        public static Guid FirmwareRevison = Guid.Parse("00002a26-0000-1000-8000-00805f9b34fb");
        public static Guid HardwareRevision = Guid.Parse("00002a27-0000-1000-8000-00805f9b34fb");
        public static Guid SoftwareRevision = Guid.Parse("00002a28-0000-1000-8000-00805f9b34fb");
        public static Guid NovelPedopedForceMeas = Guid.Parse("89873000-0938-403f-a6b0-7bfdab26629b");
        public static Guid NovelPedopedTimeSync = Guid.Parse("89874000-0938-403f-a6b0-7bfdab26629b");
        public static Guid NovelPedopedSensorProperties = Guid.Parse("89875000-0938-403f-a6b0-7bfdab26629b");
        public static Guid NovelPedopedSensorSettings = Guid.Parse("89876000-0938-403f-a6b0-7bfdab26629b");
        public static Guid BatteryLevel = Guid.Parse("00002a19-0000-1000-8000-00805f9b34fb");

        #endregion

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so adding a GUID twice here makes the type
        /// initializer fail and every later access to Consts throw.
        /// </summary>
        static Consts()
        {
            services.Add(NovelPedopedService, "Force insole measurement");
            services.Add(ServiceDeviceInfo, "Device Information Service");
            services.Add(ServiceBattery, "Service battery");
            services.Add(ServiceGenericInformation, "Generic Information");
            services.Add(ServiceGenericAttribute, "Generic Attribute");

            commonCharacteristics.Add(NovelPedopedForceMeas, "Force measurement");
            commonCharacteristics.Add(NovelPedopedTimeSync, "Time sync");
            commonCharacteristics.Add(NovelPedopedSensorProperties, "Sensor properties");
            commonCharacteristics.Add(NovelPedopedSensorSettings, "Sensor settings");
            commonCharacteristics.Add(ManufacturerName, "Manufacturer Name String");
            commonCharacteristics.Add(SystemId, "SystemID");
            commonCharacteristics.Add(ModelNumber, "ModelNumberString");
            commonCharacteristics.Add(SerialNumber, "SerialNumberString");
            commonCharacteristics.Add(FirmwareRevison, "FirmwareRevisonString");
            commonCharacteristics.Add(HardwareRevision, "HardwareRevisionString");
            commonCharacteristics.Add(SoftwareRevision, "SoftwareRevisionString");
            commonCharacteristics.Add(Guid.Parse("00002a00-0000-1000-8000-00805f9b34fb"), "DeviceName");
            commonCharacteristics.Add(Guid.Parse("00002a01-0000-1000-8000-00805f9b34fb"), "Appearance");
            commonCharacteristics.Add(Guid.Parse("00002a02-0000-1000-8000-00805f9b34fb"), "PeripheralPrivacyFlag");
            commonCharacteristics.Add(Guid.Parse("00002a03-0000-1000-8000-00805f9b34fb"), "ReconnectionAdress");
            commonCharacteristics.Add(Guid.Parse("00002a04-0000-1000-8000-00805f9b34fb"), "PeripheralPreferredConnectionParameters");
            commonCharacteristics.Add(ClientCharacteristicConfig, "ClientCharacteristicConfig");
            commonCharacteristics.Add(BatteryLevel, "BatteryLevel");
        }

        /// <summary>
        /// True only for GUIDs in commonCharacteristics, so a service GUID such as ServiceBattery
        /// returns false.
        /// </summary>
        public static bool HasName(Guid Guid)
        {
            return commonCharacteristics.ContainsKey(Guid);
        }

        public static string NoData = "N/A";
        public const int MaxConnectionsCount = 6;
        /// <summary>
        /// 16 * 60 = 960.
        /// </summary>
        public const int AccelerationBufferSize = 16 * 60;
        public const int SensTypeArray = 6;
    }
}
