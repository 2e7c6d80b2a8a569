/*
 * Builds one file header per recorded device from a PdoDataset's device descriptions, filling
 * names, colors, frame counts and limits as UTF-8 byte fields. Descriptions are processed in
 * LeftRight order. A device gets a header only if FileListClass.FLC.InsoleDataDictionary holds
 * data under its DeviceName, and its frame count is that entry's Count. Filename and limits come
 * from LibGlobalSettings.Settings, so those settings must be set before TranslateBLEDevice runs.
 */
using System;
using System.Linq;
using System.Text;
using static loadpad.Helpers.Utilities;
using CommonLib.Classes;

namespace loadpad.Helpers
{
    public class AHeaders
    {
        /// <summary>
        /// Rebuilt by each TranslateBLEDevice call that has descriptions, and left as it was when
        /// DeviceDescriptions is null.
        /// </summary>
        public PdoHeaders.HEADER[] header;
        public PdoHeaders.AddDataHeader addDataHeader;
        public PdoHeaders.MotionHeader motionHeader;
        public CommonLib.Interfaces.IDeviceDescription[] DeviceDescription;

        public AHeaders()
        {
            this.addDataHeader = new PdoHeaders.AddDataHeader(0);
            this.motionHeader = new PdoHeaders.MotionHeader(0);
        }

        /// <summary>
        /// CutDateTime, when given, replaces the current date text in the filename: subject "S1"
        /// and cut text "X" give "S1_X".
        /// </summary>
        public void TranslateBLEDevice(PdoDataset pdoDataset, string CutDateTime = null)
        {
            if (pdoDataset.DeviceDescriptions == null)
            {
                return;
            }

            this.DeviceDescription = pdoDataset.DeviceDescriptions;

            var devs = pdoDataset.DeviceDescriptions.ToList();
            int headercount = devs.Count;
            // The array is sized for every description, but a slot is filled and i advances only
            // for devices with recorded insole data; the unused slots are cut off at the end.
            header = new PdoHeaders.HEADER[headercount];
            int i = 0;
            // OrderBy is stable, so devices with equal LeftRight keep their dataset order.
            foreach(var device in devs.OrderBy(dev => dev.LeftRight))
            {
                // A slot written for a device without data is not kept: i stays put, so the next
                // device replaces it with a fresh HEADER.
                header[i] = new PdoHeaders.HEADER(0);

                #region General
                if (device.DeviceName != null)
                {
                    try
                    {
                        string path = LibGlobalSettings.Settings.SubjectName + "_";
                        if (CutDateTime == null)
                        {
                            path += DateForFileHeader();
                        }
                        else
                        {
                            path += CutDateTime;
                        }
                        // The length counts UTF-8 bytes, as readers slice the byte field by it.
                        header[i].mfnLength = System.Text.Encoding.UTF8.GetByteCount(path);
                        header[i].filename = System.Text.Encoding.UTF8.GetBytes(path);
                    }
                    catch (Exception exp)
                    {
                    }
                }

                header[i].time_per_frame = device.TimePerFrame;

                header[i].SensorCount = device.SensorCount;

                // Every header gets the same 'L' marker byte, whatever the device side.
                header[i].kennung = Convert.ToByte('L');

                if (device != null && device.DeviceName != null && FileListClass.FLC.InsoleDataDictionary.ContainsKey(device.DeviceName))
                {
                    header[i].frames = FileListClass.FLC.InsoleDataDictionary[device.DeviceName].Count;

                    //device name: full device name
                    if (device.DeviceName != null)
                    {
                        header[i].DeviceNameLength = System.Text.Encoding.UTF8.GetByteCount(device.DeviceName);
                        header[i].DeviceName = System.Text.Encoding.UTF8.GetBytes(device.DeviceName);
                    }

                    //device color without alpha channel
                    string hexcolor = (device as Helpers.IPdoDeviceDescription).TotalColor.GetHexColor(false);
                    hexcolor = hexcolor.RemoveAlphaChannel();
                    header[i].DeviceColor = Encoding.UTF8.GetBytes(hexcolor + "\0");

                    //sensor name: devicename + sensorzone
                    //sensorcolors: for each single sensors

                    for (int sensorcount = 0; sensorcount < device.SensorCount; sensorcount++)
                    {
                        if (device.DeviceName != null)
                        {
                            // A single-sensor device uses the bare device name, with no zone
                            // suffix.
                            if (device.SensorCount == 1)
                            {
                                header[i].sensor_names_length[sensorcount] = System.Text.Encoding.UTF8.GetByteCount(device.DeviceName);
                                header[i].SensorNames[sensorcount] = System.Text.Encoding.UTF8.GetBytes(device.DeviceName);
                            }
                            else
                            {
                                // The +2 accounts for the "::" separator. For "L1" and zone
                                // "Heel", that gives 2 + 4 + 2 = 8 bytes.
                                header[i].sensor_names_length[sensorcount] = System.Text.Encoding.UTF8.GetByteCount(device.DeviceName + device.Zones[sensorcount].Name) + 2;
                                header[i].SensorNames[sensorcount] = System.Text.Encoding.UTF8.GetBytes(device.DeviceName + "::" + device.Zones[sensorcount].Name);
                            }
                        }

                        // for zone color
                        string sensorhexcolor = device.Zones[sensorcount].ColorName;
                        sensorhexcolor = sensorhexcolor.RemoveAlphaChannel();
                        header[i].SensorColors[sensorcount] = Encoding.UTF8.GetBytes(sensorhexcolor + "\0");
                    }


                    header[i].limit_low = LibGlobalSettings.Settings.LowerLimit;
                    header[i].limit_high = LibGlobalSettings.Settings.UpperLimit;
                    header[i].multi_sensor_layout = device.MultiSensorLayout;

                    #endregion

                    // Advanced only here, so i counts the devices with data and ends as the final
                    // array length: three descriptions with two recorded devices give two headers.
                    i++;
                }
            }

            // Slots of devices without data are dropped.
            Array.Resize(ref header, i);
        }
    }
}
