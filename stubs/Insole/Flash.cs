// The simulated insole's on-board memory: recordings kept in files, sent back as ObmProducer reads them for firmware minor 37.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using loadpad.Helpers;
using loadpad.Interfaces;
using static loadpad.BleNovel.NovelBleDeviceBase;

namespace InsoleSimulator
{
    public sealed partial class Insole
    {
        private const int FlashCapacity = 16 << 20;
        private const int HeaderSize = 36;
        private const int PacketLimit = 240;
        private readonly string flashFolder;
        private readonly List<float[]> recordFrames = new List<float[]>();
        private string recordFile;
        private long recordParcels;
        private volatile int flashToken;

        private int BasicPacketSize => 3 + MeasPerUpdate * SensorCount;

        private void FlashCommand(byte[] p)
        {
            switch (p[0])
            {
                case CommandStartStreamAndFlash:
                case CommandStartPartialStreamAndFlash:
                    StartRecording(Time(DateTime.Now));
                    StartStream();
                    break;
                case CommandStartFlashOnly:
                    StartRecording(p[1..9]);
                    Answer(ResponseRecording);
                    break;
                case CommandObmStatus:
                    Answer(live.Recording ? ResponseRecording : ResponseNotRecording);
                    break;
                case CommandStreamFromFlash:
                    var files = Recordings();
                    var token = ++flashToken;
                    var data = files.Length == 0 ? null : File.ReadAllBytes(files[^1]);
                    Task.Run(() => SendFlash(data, token));
                    break;
                case CommandDataSize:
                    files = Recordings();
                    var size = files.Length == 0 ? 0 : new FileInfo(files[^1]).Length + 13;
                    Answer((int)Math.Max(1, (size + (128 << 10) - 1) / (128 << 10)));
                    break;
                case CommandEraseFlash:
                    EndRecording(0, null);
                    files = Recordings();
                    foreach (var file in p[1] == (byte)EraseType.Last ? files.TakeLast(1) : files)
                    {
                        File.Delete(file);
                    }
                    Answer(IBleDevice.FlashErasedConfirmationCode);
                    break;
                case CommandStopFlashStream:
                    flashToken++;
                    break;
                case CommandEraseFirmware:
                    streaming = false;
                    EndRecording(0, null);
                    IsOn = false;
                    break;
            }
        }

        private string[] Recordings() => Directory.Exists(flashFolder)
            ? Directory.GetFiles(flashFolder, "*.rec").OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f))).ToArray()
            : new string[0];

        private void StartRecording(byte[] time)
        {
            if (live.Recording)
            {
                return;
            }
            var files = Recordings();
            var number = files.Length == 0 ? 1 : int.Parse(Path.GetFileNameWithoutExtension(files[^1])) + 1;
            var header = new byte[HeaderSize];
            header[0] = (byte)number;
            BitConverter.GetBytes(-1).CopyTo(header, 11);
            BitConverter.GetBytes((short)(1000 / live.TimePerFrame)).CopyTo(header, 15);
            header[17] = (byte)BasicPacketSize;
            time.CopyTo(header, 18);
            header[35] = (byte)SensorCount;
            Directory.CreateDirectory(flashFolder);
            recordFile = Path.Combine(flashFolder, number + ".rec");
            File.WriteAllBytes(recordFile, header);
            recordFrames.Clear();
            recordParcels = 0;
            Wake();
            Save(s => s.Recording = true);
        }

        private void Record(float[] frame)
        {
            recordFrames.Add(frame);
            if (recordFrames.Count < MeasPerUpdate)
            {
                return;
            }
            if (Recordings().Sum(f => new FileInfo(f).Length) + BasicPacketSize > FlashCapacity)
            {
                EndRecording((byte)StopReason.FlashFull, null);
                return;
            }
            File.AppendAllBytes(recordFile, Parcel((byte)++recordParcels, recordFrames));
            recordFrames.Clear();
        }

        private void EndRecording(byte reason, byte[] time)
        {
            if (!live.Recording)
            {
                return;
            }
            using (var file = File.OpenWrite(recordFile))
            {
                file.Position = 11;
                file.Write(BitConverter.GetBytes((int)(recordParcels * MeasPerUpdate)));
                file.Position = 26;
                file.Write(time ?? Time(DateTime.Now));
                file.WriteByte(reason);
            }
            Save(s => s.Recording = false);
        }

        private void ResumeRecording()
        {
            var files = Recordings();
            if (!live.Recording || files.Length == 0)
            {
                live.Recording = saved.Recording = false;
                return;
            }
            recordFile = files[^1];
            var h = new byte[HeaderSize];
            using (var file = File.OpenRead(recordFile))
            {
                file.ReadExactly(h);
                recordParcels = (file.Length - HeaderSize) / BasicPacketSize;
            }
            lock (gate)
            {
                Wake();
                clockStart = new DateTime(h[18] + 2000, h[19], h[20], h[21], h[22], h[23], BitConverter.ToInt16(h, 24));
                clockFrames = recordParcels * MeasPerUpdate;
                cursor = frames.Length == 0 ? 0 : (int)(clockFrames % frames.Length);
            }
        }

        private async Task SendFlash(byte[] data, int token)
        {
            var packets = new List<byte[]>();
            if (data == null)
            {
                packets.Add(Enumerable.Repeat((byte)0xFF, HeaderSize).ToArray());
            }
            else
            {
                packets.Add(data[..HeaderSize]);
                var step = PacketLimit / data[17] * data[17];
                for (var i = HeaderSize; i < data.Length; i += step)
                {
                    packets.Add(data[i..Math.Min(data.Length, i + step)]);
                }
                packets.Add(new byte[] { data[0], 0, 0, 0xFF }.Concat(data[26..35]).ToArray());
            }
            foreach (var packet in packets)
            {
                if (token != flashToken || !IsOn)
                {
                    return;
                }
                Notify(ForceUuid, packet);
                await Task.Delay(2);
            }
        }
    }
}
