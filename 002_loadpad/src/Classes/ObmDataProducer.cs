/*
 * Turns the packets of one measurement transfer from a BLE load device into per-frame force
 * events. ProduceRaw takes each incoming packet. The first packet is read as a header, whose
 * layout depends on the minor firmware version and which sets the parcel size, sampling rate and
 * times. A packet with the end signature closes the transfer. Other packets are split into
 * fixed-size parcels, which are decoded and passed to Produce. Produce groups the forces into one
 * measurement per sensor set and raises TransferData for each. Header or end-packet problems raise
 * TransferError, and a completed transfer raises TransferFinished.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using CommonLib.Interfaces;
using loadpad.Helpers;
using loadpad.Interfaces;

namespace loadpad.Classes
{
    /// <summary>
    /// Holds the state of one transfer, kept in the two packet flags, so the order is header, then
    /// data, then end for each instance.
    /// </summary>
    public class ObmProducer : IDataProducer
    {
        /// <summary>
        /// Starts false, so the first ProduceRaw call always takes the header branch, whatever the
        /// packet holds.
        /// </summary>
        private bool firstPacket;
        /// <summary>
        /// Once set by the end packet, ProduceRaw ignores every further packet, because no branch
        /// runs when both flags are true.
        /// </summary>
        private bool lastPacket;
        private readonly IBleDevice _device;
        private readonly ObmModel _owner;

        public byte MeasurementNumber { get; set; }
        public DateTime StartMeasurementTime { get; set; }
        public DateTime StopMeasurementTime { get; set; }
        /// <summary>
        /// Parcel length in bytes, read from the header; while it is 0, data packets are dropped.
        /// </summary>
        public byte BasicPacketSize { get; set; }
        public int SamplingRate { get; set; }
        /// <summary>
        /// Frame count announced by firmware 37 and 38 headers; in a 38 header, -1 is treated as an
        /// error.
        /// </summary>
        public long TotalFramesCountReceived { get; set; }
        /// <summary>
        /// Number of whole parcels in the current packet; Produce multiplies it by frames per
        /// parcel for the count sent with each TransferData.
        /// </summary>
        private int parcelsInPacket;
        public bool IsFinished { get; set; }
        public StopReason StopReason { get; set; }

        /// <summary>
        /// The previous accepted data packet, kept so that an identical packet following it can be
        /// dropped.
        /// </summary>
        private byte[] lastParcel;
        /// <summary>
        /// Copied from the device frame counter and written only to the debug log.
        /// </summary>
        private long totalFramesCountCalulated;
        private int duplicatesCount;
        private int notDataCount;
        /// <summary>
        /// Number of the last parcel seen, starting at 1; Produce compares each new parcel with it
        /// to detect gaps.
        /// </summary>
        private byte currentParcelNumber;

        public ObmProducer(IBleDevice device, ObmModel owner)
        {
            _owner = owner ?? throw new ArgumentNullException("Owner cannot be null");
            _device = device ?? throw new ArgumentNullException("Device cannot be null");
            IsFinished = false;
            StartMeasurementTime = DateTime.MinValue;
            StopMeasurementTime = DateTime.MinValue;
            // Resets the frame counter kept on the device object, which Produce later copies for
            // logging.
            _device.TotalFramesCount = 0;
            TotalFramesCountReceived = 0;
            totalFramesCountCalulated = 0;
            currentParcelNumber = 1;
            duplicatesCount = 0;
            notDataCount = 0;
        }

        public void ProduceRaw(ref byte[] bytes)
        {
            if (!firstPacket)
            {
                firstPacket = true;
                lastPacket = false;

                // Minor firmware versions 36 and 37 have their own header layouts; any other
                // version is read with the 38 layout.
                if (_device.MinorFirmwareVersion == 36)
                    ReadFirstPacket36(ref bytes);
                else if (_device.MinorFirmwareVersion == 37)
                    ReadFirstPacket37(ref bytes);
                else
                    ReadFirstPacket38(ref bytes);

                // With lastParcel cleared, the first data packet can never be taken as a
                // duplicate.
                lastParcel = null;

                return;
            }

            // The end packet is recognised only by its signature bytes, and this check runs before
            // the filler and duplicate filters below.
            if (!lastPacket && IsSignatureCorrect(ref bytes))
            {
                lastPacket = true;

                // Only firmware 36 reads fields from the end packet; every other version takes the
                // 37 path, which keeps the stop values from the header.
                if (_device.MinorFirmwareVersion == 36)
                    ReadLastPacket36(ref bytes);
                else
                    ReadLastPacket37(ref bytes);

                IsFinished = true;

                // Raised even when the end-packet reader reported an error, and carries the
                // current StopReason.
                TransferFinished?.Invoke(this, new TransferFinishedEventArgs(_device, StopReason));

                return;
            }

            if (firstPacket && !lastPacket)
            {
                // A failed header, or one that gave size 0, leaves BasicPacketSize at 0, which
                // would make the division below throw; such packets are dropped instead.
                if (BasicPacketSize == 0)
                {
                    WriteDebugLog("BasicPacketSize == 0");
                    return;
                }

                // Trailing bytes that don't fill a whole parcel are ignored, e.g. 65 bytes with
                // size 20 give 3 parcels.
                parcelsInPacket = bytes.Length / BasicPacketSize;

                // A packet that starts with four 0xFF bytes counts all its parcels as non-data,
                // and none of them are decoded.
                if (bytes.Length > 4 && bytes[0] == 0xFF && bytes[1] == 0xFF && bytes[2] == 0xFF && bytes[3] == 0xFF)
                {
                    notDataCount += parcelsInPacket;
                    WriteDebugLog($"Not a data 1st: FF..FF ({notDataCount})");
                    return;
                }

                // A packet equal byte for byte to the previous one adds all its parcels to the
                // duplicate count and is dropped.
                if (lastParcel != null && lastParcel.SequenceEqual(bytes))
                {
                    duplicatesCount += parcelsInPacket;
                    WriteDebugLog($"duplicate parcel ({duplicatesCount}): {Environment.NewLine}current: {bytes.AsString()}{Environment.NewLine}last: {lastParcel.AsString()}");
                    return;
                }

                lastParcel = bytes;

                WriteDebugLog($"bytes.Length {bytes.Length}, parcelsInPacket {parcelsInPacket}");

                var parcel = new byte[BasicPacketSize];
                // Each parcel is copied into one reused buffer; a parcel made only of 0xFF bytes
                // is skipped, and the rest are decoded and passed to Produce.
                for (int i = 0; i < parcelsInPacket; i++)
                {
                    Array.Copy(bytes, i * BasicPacketSize, parcel, 0, BasicPacketSize);
                    if (parcel.All(b => b == 0xFF))
                    {
                        notDataCount++;
                        WriteDebugLog($"Not a data 2nd: FF..FF ({notDataCount})");
                        continue;
                    }

                    var rawData = new NewRawMeasurementData(parcel, _device);
                    Produce(rawData);
                }
            }
        }

        public void Produce(IRawMeasurementData rawData)
        {
            // Parcel numbers are bytes, but their difference is an int, so a jump of more than one
            // (5 then 7) is logged as lost. A lower number, as after wrapping, is not logged.
            if (rawData.CurrentParcelNumber - currentParcelNumber > 1)
            {
                WriteDebugLog($"Lost data: rawData.CurrentParcelNumber {rawData.CurrentParcelNumber}, currentParcelNumber {currentParcelNumber} ");
            }

            currentParcelNumber = rawData.CurrentParcelNumber;
            // After 0xFF the stored number restarts at 1, so the gap check starts again from the
            // low end.
            if (currentParcelNumber == 0xFF) currentParcelNumber = 1;
            // Frames per parcel, e.g. 12 forces for 4 sensors give 3; multiplied by
            // parcelsInPacket it gives the expected frame count reported with each frame.
            var framesInParcel = rawData.Forces.Length/rawData.Device.SensorCount;
            // Only every SensorCount-th index starts a frame, which takes the next SensorCount
            // forces; with 4 sensors and 12 forces, frames start at 0, 4 and 8.
            for (int i = 0; i < rawData.Forces.Length; i ++)
            {
                if (i % rawData.Device.SensorCount == 0)
                {
                    IMeasurementData measurementData = MeasurementDataFactory.Create(rawData, false);
                    for (int j = 0; j < rawData.Device.SensorCount; j++)
                    {
                        measurementData.SetForce(j, rawData.Forces[i + j]);
                    }

                    totalFramesCountCalulated = rawData.Device.TotalFramesCount;

                    TransferData?.Invoke(this, new DataTransferEventArgs(_device, measurementData, (short)(parcelsInPacket * framesInParcel)));
                }
            }

            WriteDebugLog($"CurrentParcelNumber: {currentParcelNumber:X}  ({currentParcelNumber}), totalFramesCountCalulated: {totalFramesCountCalulated}");
        }

        /// <summary>
        /// Raised once, when the end packet is handled.
        /// </summary>
        public event TransferFinishedEventHandler TransferFinished;
        public delegate void TransferFinishedEventHandler(object sender, TransferFinishedEventArgs e);

        public event TransferEventHandler TransferData;
        public delegate void TransferEventHandler(object sender, DataTransferEventArgs e);

        /// <summary>
        /// Raised with IsFinished already set, when a header or end packet is too short, or the
        /// header gives a zero parcel size, an invalid start time or, for firmware 38, a frame
        /// count of -1.
        /// </summary>
        public event TransferErrorEventHandler TransferError;
        public delegate void TransferErrorEventHandler(object sender, BaseTransferEventArgs e);

        /// <summary>
        /// Reads an 8-byte timestamp: the year as an offset from 2000, then month, day, hours,
        /// minutes, seconds and a 16-bit millisecond value in the platform byte order. A short
        /// buffer, or values that DateTime rejects, give DateTime.MinValue, which the header
        /// readers treat as an error.
        /// </summary>
        private DateTime ReadDateTime(ref byte[] bytes, int offcet)
        {
            if (bytes.Length < offcet + 8)
                return DateTime.MinValue;
            var year = bytes[offcet] + 2000;
            var month = bytes[offcet + 1];
            var day = bytes[offcet + 2];
            var hours = bytes[offcet + 3];
            var minutes = bytes[offcet + 4];
            var seconds = bytes[offcet + 5];
            var milliseconds = BitConverter.ToInt16(bytes, offcet + 6);
            try
            {
                return new DateTime(year, month, day, hours, minutes, seconds, milliseconds);
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Firmware 36 header: byte 0 is the measurement number, bytes 5-6 the sampling rate, byte
        /// 7 the parcel size and bytes 8-15 the start time. An 8 to 15 byte buffer passes this
        /// check, but its start time becomes MinValue and it ends in TransferError.
        /// </summary>
        private void ReadFirstPacket36(ref byte[] bytes)
        {
            if (bytes.Length < 8)
            {
                IsFinished = true;
                TransferError?.Invoke(this, new BaseTransferEventArgs(_device));
                return;
            }

            MeasurementNumber = bytes[0];

            SamplingRate = BitConverter.ToInt16(bytes, 5);
            BasicPacketSize = bytes[7];

            StartMeasurementTime = ReadDateTime(ref bytes, 8);
            WriteDebugLog($"Measurement # {MeasurementNumber}, BasicPacketSize {BasicPacketSize}, SamplingRate {SamplingRate}, " +
                          "StartMeasurementTime " + StartMeasurementTime.ForLog() + ", Raw " + bytes.AsString());

            if (BasicPacketSize == 0 || StartMeasurementTime == DateTime.MinValue)
            {
                IsFinished = true;
                TransferError?.Invoke(this, new BaseTransferEventArgs(_device));
            }
        }

        /// <summary>
        /// Firmware 37 header of at least 36 bytes: byte 0 is the measurement number, 11-14 the
        /// total frames, 15-16 the sampling rate, 17 the parcel size, 18-25 the start time, 26-33
        /// the stop time and 34 the stop reason.
        /// </summary>
        private void ReadFirstPacket37(ref byte[] bytes)
        {
            if (bytes.Length < 36)
            {
                IsFinished = true;
                TransferError?.Invoke(this, new BaseTransferEventArgs(_device));
                return;
            }

            MeasurementNumber = bytes[0];

            TotalFramesCountReceived = BitConverter.ToInt32(bytes, 11);
            SamplingRate = BitConverter.ToInt16(bytes, 15);
            BasicPacketSize = bytes[17];

            StartMeasurementTime = ReadDateTime(ref bytes, 18);
            StopMeasurementTime = ReadDateTime(ref bytes, 26);
            StopReason = (StopReason)bytes[34];
            WriteDebugLog($"Measurement # {MeasurementNumber}, BasicPacketSize {BasicPacketSize}, SamplingRate {SamplingRate}, " +
                          $"TotalFramesCount {TotalFramesCountReceived} " +
                          "Start " + StartMeasurementTime.ForLog() + ", Stop  " + StopMeasurementTime.ForLog() + ", " +
                          $"StopReason {StopReason}  Raw {bytes.AsString()}");

            if (BasicPacketSize == 0 || StartMeasurementTime == DateTime.MinValue)
            {
                IsFinished = true;
                TransferError?.Invoke(this, new BaseTransferEventArgs(_device));
            }
        }

        /// <summary>
        /// Same layout as firmware 37, plus byte 35 as the sensor count; a total frame count of -1
        /// ends the transfer with an error before the other fields are read.
        /// </summary>
        private void ReadFirstPacket38(ref byte[] bytes)
        {
            if (bytes.Length < 36)
            {
                IsFinished = true;
                TransferError?.Invoke(this, new BaseTransferEventArgs(_device));
                return;
            }

            MeasurementNumber = bytes[0];

            TotalFramesCountReceived = BitConverter.ToInt32(bytes, 11);

            if (TotalFramesCountReceived == -1)
            {
                IsFinished = true;
                TransferError?.Invoke(this, new BaseTransferEventArgs(_device));
                return;
            }

            SamplingRate = BitConverter.ToInt16(bytes, 15);
            BasicPacketSize = bytes[17];

            StartMeasurementTime = ReadDateTime(ref bytes, 18);
            StopMeasurementTime = ReadDateTime(ref bytes, 26);
            StopReason = (StopReason)bytes[34];

            // names becomes a dash-separated hex dump of bytes chosen through the byte after the
            // sensor list, and it is used only in the log line; it stays empty when the bounds
            // checks fail.
            var sensorCount = bytes[35];
            var names = string.Empty;
            if (35 + sensorCount < bytes.Length)
            {
                var offset = bytes[35 + sensorCount];
                if (36 + offset < bytes.Length && 36 + offset + offset <= bytes.Length)
                    names = BitConverter.ToString(bytes, 36 + offset, offset);
            }

            WriteDebugLog($"Measurement # {MeasurementNumber}, BasicPacketSize {BasicPacketSize}, SamplingRate {SamplingRate}, " +
                          $"TotalFramesCount {TotalFramesCountReceived} " +
                          "Start " + StartMeasurementTime.ForLog() + ", Stop  " + StopMeasurementTime.ForLog() + ", " +
                          $"StopReason {StopReason}  Names {names}  Raw {bytes.AsString()}");

            if (BasicPacketSize == 0 || StartMeasurementTime == DateTime.MinValue)
            {
                IsFinished = true;
                TransferError?.Invoke(this, new BaseTransferEventArgs(_device));
            }
        }

        /// <summary>
        /// End signature: bytes 2-3 are FE FF for firmware 36 and 00 FF for every other version;
        /// buffers shorter than 4 bytes never match.
        /// </summary>
        private bool IsSignatureCorrect(ref byte[] bytes)
        {
            if (bytes.Length < 4)
                return false;

            if (_device.MinorFirmwareVersion == 36)
                return bytes[2] == 0xFE && bytes[3] == 0xFF;

            return bytes[2] == 0x00 && bytes[3] == 0xFF;
        }

        /// <summary>
        /// Firmware 36 end packet: stop time at bytes 6-13 and stop reason at byte 14; without byte
        /// 14, StopReason keeps its current value and only a log line is written.
        /// </summary>
        private void ReadLastPacket36(ref byte[] bytes)
        {
            if (bytes.Length < 8)
            {
                IsFinished = true;
                TransferError?.Invoke(this, new BaseTransferEventArgs(_device));
                return;
            }

            StopMeasurementTime = ReadDateTime(ref bytes, 6);

            if (bytes.Length > 14)
                StopReason = (StopReason)bytes[14];
            else
                WriteDebugLog("Wrong bytes " + bytes.AsString());

            WriteDebugLog($"StopMeasurementTime {StopMeasurementTime.ForLog()}, StopReason {StopReason}");
        }

        /// <summary>
        /// Reads no fields, so StopMeasurementTime and StopReason keep the values read from the
        /// header.
        /// </summary>
        private void ReadLastPacket37(ref byte[] bytes)
        {
            if(bytes.Length < 4)
            {
                IsFinished = true;
                TransferError?.Invoke(this, new BaseTransferEventArgs(_device));
                return;
            }
        }

        /// <summary>
        /// CallerMemberName fills caller with the calling method's name; each entry is tagged with
        /// the device and passed to the owner model.
        /// </summary>
        private void WriteDebugLog(string message, [CallerMemberName] string caller = "")
        {
            _owner.WriteDebugLog(new LogBuilder().Init(message, caller).AddDevice(_device));
        }
    }

    public static class DateExtentions
    {
        /// <summary>
        /// Formats only the time of day, with milliseconds after a colon, e.g. 14:05:09:042; the
        /// invariant culture keeps the output the same in every locale.
        /// </summary>
        public static string ForLog(this DateTime value)
        {
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            return value.ToString("HH:mm:ss:fff", culture);
        }
    }
}
