/*
 * Defines fixed-size header records: a per-device main header with name, colour, comment and
 * per-sensor name and colour buffers, a motion header, and an additional-data header. Each
 * struct's int constructor preallocates every array to a fixed length, so callers fill the buffers
 * in place instead of resizing them. Sensor slots are sized by SENSORS_TOTAL_MAX (6), and names by
 * SNAMEMAX (64 bytes).
 */
using System;
using System.Text;
using CommonLib.Classes;

namespace loadpad
{
    public static class PdoHeaders
    {
        /// <summary>
        /// Sets the byte length of the device name buffer and of each sensor name buffer.
        /// </summary>
        public const Int32 SNAMEMAX = 64;
        /// <summary>
        /// Sets the outer length of sensor_names_length, SensorNames and SensorColors, so every
        /// HEADER has six sensor slots whatever SensorCount holds.
        /// </summary>
        public const int SENSORS_TOTAL_MAX = 6;
        private const int SELDEVICES = 2;


        /// <summary>
        /// Each text field is a fixed byte buffer with its own Int32 length; SaveClass keeps
        /// comment_length equal to the number of UTF-8 bytes it puts in comment.
        /// </summary>
        public struct HEADER
        {
            public Int32 mfnLength;
            public byte[] filename;
            public float time_per_frame;
            public Int32 SensorCount;
            public Int32 frames;
            public Int32 DeviceNameLength;
            public byte[] DeviceName;
            public byte[] DeviceColor;
            public Int32[] sensor_names_length;
            public byte[][] SensorNames;
            public byte[][] SensorColors;
            public Int32 comment_length;
            public byte[] comment;
            public byte kennung;
            public float limit_low;
            public float limit_high;
            public Int32 multi_sensor_layout;

          
            /// <summary>
            /// default(HEADER) leaves every array null, so callers use this constructor to get
            /// allocated buffers; the argument is never read.
            /// </summary>
            public HEADER(int fakeParameter)
            {
                mfnLength = 0;
                filename = new byte[252];
                time_per_frame = 0;
                SensorCount = 0;
                frames = 0;
                DeviceNameLength = 0;
                DeviceName = new byte[SNAMEMAX];
                // Eight bytes per colour, the same size as each sensor colour below.
                DeviceColor = new byte[sizeof(byte) * 8];
                sensor_names_length = new Int32[SENSORS_TOTAL_MAX];
                SensorNames = new byte[SENSORS_TOTAL_MAX][];
                for (int i = 0; i < SENSORS_TOTAL_MAX; i++)
                {
                    SensorNames[i] = new byte[SNAMEMAX];
                }

                SensorColors = new byte[SENSORS_TOTAL_MAX][];
                for (int i = 0; i < SENSORS_TOTAL_MAX; i++)
                {
                    SensorColors[i] = new byte[sizeof(byte) * 8];
                }

                comment_length = 0;
                comment = new byte[LibConsts.CommentLength];
                kennung = 0;
                // Both limits start at -1 rather than 0.
                limit_low = -1;
                limit_high = -1;
                multi_sensor_layout = 0;
            }
          

        }

        public struct MotionHeader
        {
            public Byte[] motion_kennung;
            public float time_per_frame;
            public Int32 frames;

          
            public MotionHeader(int fakeParameter)
            {
                // The literal assigned below encodes to 16 UTF-8 bytes, so the final array keeps
                // this 16-byte length.
                motion_kennung = new byte[16];
                time_per_frame = 0;
                frames = 0;
                motion_kennung = Encoding.UTF8.GetBytes("ONLY_ACCELERATOR");

            }
        }

        public struct AddDataHeader
        {
            public Byte[] add_kennung;
            public Int32 LEFT_RIGHT_MARKED;
            public float body_weight;
            public float threashold;
            public Byte[] time_bytes;
            public Int32[] lines_hidden;
            public float cadence_lower_limit_in_sec;
            public float max_step_length_in_ms;
            public float[] stored_thresholds_for_devices;
            public float[] stored_thresholds_for_zones;
            public float min_step_length_in_ms;
            public Int32 usepressure;
            public Int32 pressureunit;
            public float[] areas;
            public byte[] sensType;
            public float[] dummy;
           

            /// <summary>
            /// LEFT_RIGHT_MARKED starts at 1 here, but SaveStandartPDO sets it again from the
            /// number of main headers before every save.
            /// </summary>
            public AddDataHeader(int fakeParameter)
            {
                add_kennung = new byte[16];
                add_kennung = Encoding.UTF8.GetBytes("ADDITIONAL_DATA_");
                LEFT_RIGHT_MARKED = 1;
                body_weight = 0;
                threashold = 0;
                time_bytes = new byte[12];
                // 3 * 24 gives 72 entries.
                lines_hidden = new Int32[3 * 24];
                cadence_lower_limit_in_sec = 0;
                max_step_length_in_ms = 0;
                stored_thresholds_for_devices = new float[SELDEVICES];
                stored_thresholds_for_zones = new float[32];
                min_step_length_in_ms = 0;
                usepressure = 0;
                pressureunit = 0;
                areas = new float[36];
                sensType = new byte[Consts.SensTypeArray];
                // 1882 floats, all zero after allocation.
                dummy = new float[1882];
            }
        }
    }
}
