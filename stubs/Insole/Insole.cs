// The simulated insole: a BLE peripheral that takes the commands of NovelBleDeviceBase's layout and streams the forces of its data file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using Android.Bluetooth;
using Android.StandIn;
using Java.Util;
using loadpad;
using loadpad.Helpers;
using static loadpad.BleNovel.NovelBleDeviceBase;

namespace InsoleSimulator
{
    public sealed partial class Insole : SimulatedPeripheral
    {
        private static readonly UUID ForceUuid = Uuid(Consts.NovelPedopedForceMeas);
        private static readonly UUID SettingsUuid = Uuid(Consts.NovelPedopedSensorSettings);
        private readonly object gate = new object();
        private readonly float[][] frames;
        private readonly string stateFile;
        private readonly BluetoothGattCharacteristic properties;
        private readonly BluetoothGattCharacteristic battery;
        private readonly List<float[]> streamFrames = new List<float[]>();
        private State saved;
        private State live;
        private short[] calibration;
        private Timer timer;
        private DateTime clockStart;
        private long clockFrames;
        private int cursor;
        private bool streaming;
        private byte parcelNumber;

        private Insole(string name, string address, int side, int sensors, int resolution, string dataFile)
            : base(name, address, Uuid(Guid.Parse(Consts.NovelLoadsolDevice)))
        {
            SensorCount = sensors;
            MeasPerUpdate = Math.Max(1, 17 / sensors);
            frames = ReadFrames(dataFile, sensors);
            var folder = Path.Combine(Phone.DataFolder, "insoles");
            var file = Path.Combine(folder, address.Replace(':', '-'));
            Directory.CreateDirectory(folder);
            stateFile = file + ".json";
            flashFolder = file + ".flash";
            saved = File.Exists(stateFile) ? JsonSerializer.Deserialize<State>(File.ReadAllText(stateFile)) : new State
            {
                Name = name,
                Side = side,
                Layout = sensors <= 3 ? 1 : 0,
                Resolution = resolution,
                Calibration = new short[sensors],
                Zero = new int[sensors],
                SensorCorrections = Enumerable.Repeat(1000, sensors).ToArray()
            };
            live = JsonSerializer.Deserialize<State>(JsonSerializer.Serialize(saved));
            Name = saved.Name;
            // The signal strength here depends only on the saved BLE power, clamped to -100..-30
            // (a power of 0 gives -60), and stays put between commands, whereas a real radio
            // reading changes with distance and noise from moment to moment.
            Rssi = Math.Clamp(-60 + saved.BlePower, -100, -30);

            var service = Uuid(Consts.NovelPedopedService);
            AddCharacteristic(service, ForceUuid, GattProperty.Notify, new byte[0]);
            properties = AddCharacteristic(service, Uuid(Consts.NovelPedopedSensorProperties), GattProperty.Read, null);
            AddCharacteristic(service, SettingsUuid, GattProperty.Write, null);
            AddCharacteristic(service, Uuid(Consts.NovelPedopedTimeSync), GattProperty.Read | GattProperty.Write, Time(DateTime.Now));
            var info = Uuid(Consts.ServiceDeviceInfo);
            // The device information strings are fixed. Every simulated insole reports the same
            // manufacturer, hardware, software and firmware revisions, and only the sensor count
            // in its model number differs.
            AddCharacteristic(info, Uuid(Consts.ModelNumber), GattProperty.Read, Encoding.UTF8.GetBytes("Insole " + sensors));
            AddCharacteristic(info, Uuid(Consts.ManufacturerName), GattProperty.Read, Encoding.UTF8.GetBytes("Simulated"));
            AddCharacteristic(info, Uuid(Consts.HardwareRevision), GattProperty.Read, Encoding.UTF8.GetBytes("1.0"));
            AddCharacteristic(info, Uuid(Consts.SoftwareRevision), GattProperty.Read, Encoding.UTF8.GetBytes("4.37"));
            AddCharacteristic(info, Uuid(Consts.FirmwareRevison), GattProperty.Read, Encoding.UTF8.GetBytes("4.37.0"));
            battery = AddCharacteristic(Uuid(Consts.ServiceBattery), Uuid(Consts.BatteryLevel), GattProperty.Read, null);
        }

        public int SensorCount { get; }

        public int MeasPerUpdate { get; }

        /// <summary>
        /// The level stays at whatever was last set, 100 at start. Nothing here lowers it while
        /// streaming or recording, unlike a real battery, which runs down with use.
        /// </summary>
        public int BatteryLevel { get; set; } = 100;

        private int Period => live.TimePerFrame * MeasPerUpdate;

        public static IList<Insole> Load(string deviceListPath)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(deviceListPath));
            var insoles = new List<Insole>();
            foreach (var line in File.ReadAllLines(deviceListPath))
            {
                var w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length < 6 || w[0].StartsWith("#"))
                {
                    continue;
                }
                var old = Find(w[1]);
                if (old != null)
                {
                    Unregister(old);
                }
                var side = Math.Max(0, "NLR".IndexOf(char.ToUpperInvariant(w[2][0])));
                var insole = new Insole(w[0], w[1], side, int.Parse(w[3]), ParseResolution(w[4]), Path.Combine(folder, w[5]));
                Register(insole);
                insole.ResumeRecording();
                insoles.Add(insole);
            }
            return insoles;
        }

        private static int ParseResolution(string text)
        {
            foreach (var r in ResolutionTable.Resolutions)
            {
                if (r.Value.ToString() == text || string.Equals(r.Key.Replace(" ", ""), text.Replace('.', ','), StringComparison.OrdinalIgnoreCase))
                {
                    return r.Value;
                }
            }
            throw new FormatException("Unknown resolution: " + text);
        }

        private static float[][] ReadFrames(string path, int sensors)
        {
            var list = new List<float[]>();
            foreach (var line in File.ReadAllLines(path))
            {
                var parts = line.Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }
                var frame = new float[sensors];
                for (var i = 0; i < sensors && i < parts.Length; i++)
                {
                    frame[i] = float.Parse(parts[i], CultureInfo.InvariantCulture);
                }
                list.Add(frame);
            }
            return list.ToArray();
        }

        private static UUID Uuid(Guid guid) => UUID.FromString(guid.ToString());

        private static byte[] Time(DateTime t) =>
            new[] { (byte)(t.Year - 2000), (byte)t.Month, (byte)t.Day, (byte)t.Hour, (byte)t.Minute, (byte)t.Second }
                .Concat(BitConverter.GetBytes((short)t.Millisecond)).ToArray();

        protected override GattStatus OnRead(BluetoothGattCharacteristic characteristic)
        {
            lock (gate)
            {
                if (characteristic == properties)
                {
                    characteristic.SetValue(Properties());
                }
                else if (characteristic == battery)
                {
                    characteristic.SetValue(new[] { (byte)BatteryLevel });
                }
            }
            return GattStatus.Success;
        }

        protected override GattStatus OnWrite(BluetoothGattCharacteristic characteristic, byte[] value)
        {
            characteristic.SetValue(value);
            if (characteristic.Uuid.Equals(SettingsUuid) && value.Length > 0)
            {
                lock (gate)
                {
                    Command(value);
                }
            }
            return GattStatus.Success;
        }

        private byte[] Properties()
        {
            var b = new List<byte> { (byte)SensorCount, (byte)MeasPerUpdate, (byte)live.TimePerFrame, 0, (byte)live.Side, (byte)live.Layout, (byte)live.SensorType, (byte)live.Resolution, 11, 1, 0 };
            foreach (var c in live.Calibration)
            {
                b.AddRange(BitConverter.GetBytes(c));
            }
            foreach (var z in live.Zero)
            {
                b.AddRange(BitConverter.GetBytes(z).Take(3));
            }
            b.Add(0);
            return b.ToArray();
        }

        private void Command(byte[] value)
        {
            var p = new byte[Math.Max(value.Length, 12)];
            value.CopyTo(p, 0);
            var multiplier = ResolutionTable.GetMultiplierS3(live.Resolution);
            var current = frames.Length == 0 ? new float[SensorCount] : frames[cursor];
            switch (p[0])
            {
                case CommandZero:
                    live.Zero = current.Select(f => (int)Math.Clamp(Math.Round(f / multiplier), 0, 0xFFFFFF)).ToArray();
                    Answer(ResponseZeroDone);
                    break;
                case CommandCalibrate:
                    var load = BitConverter.ToInt16(p, 1);
                    if (load <= 0)
                    {
                        break;
                    }
                    var total = current.Sum();
                    calibration = current.Select(f => (short)Math.Round(total > 0 ? load * f / total : load / (double)SensorCount)).ToArray();
                    if (ResolutionTable.Resolutions.ContainsValue(p[3]))
                    {
                        live.Resolution = p[3];
                    }
                    Answer(ResponseCalibrationLoaded);
                    break;
                case CommandStart:
                    StartStream();
                    break;
                case CommandStop:
                    streaming = false;
                    EndRecording(0, p[1..9]);
                    Answer(ResponseStopped);
                    break;
                case CommandSetFrequency:
                    var frequency = BitConverter.ToUInt16(p, 1);
                    if (frequency > 0)
                    {
                        SetTimePerFrame(1000 / frequency);
                    }
                    break;
                case CommandSaveCalibration:
                    live.Calibration = calibration ?? live.Calibration;
                    calibration = null;
                    Save(s =>
                    {
                        s.Calibration = live.Calibration;
                        s.Zero = live.Zero;
                        s.Resolution = live.Resolution;
                        s.Correction = live.Correction;
                    });
                    Answer(ResponseCalibrationSaved);
                    break;
                case CommandSaveProperties:
                    var timePerFrame = p[3] > 0 ? p[3] : live.TimePerFrame;
                    Save(s =>
                    {
                        s.SensorType = p[1];
                        s.Layout = p[2] >> 4;
                        s.Side = p[2] & 15;
                    });
                    SetTimePerFrame(timePerFrame);
                    break;
                case CommandSetBlePower:
                    Save(s => s.BlePower = (sbyte)p[1]);
                    Rssi = Math.Clamp(-60 + live.BlePower, -100, -30);
                    break;
                case CommandSaveName:
                    var name = Encoding.UTF8.GetString(value, 1, value.Length - 1);
                    Save(s => s.Name = name);
                    Name = name;
                    break;
                case CommandCorrection:
                    live.Correction = BitConverter.ToInt32(p, 1);
                    break;
                case CommandSensorCorrection:
                    int sensor = BitConverter.ToUInt16(p, 1);
                    if (sensor >= 1 && sensor <= SensorCount)
                    {
                        live.SensorCorrections[sensor - 1] = BitConverter.ToInt32(p, 3);
                    }
                    break;
                case CommandSaveCorrection:
                    Save(s => s.SensorCorrections = (int[])live.SensorCorrections.Clone());
                    break;
                default:
                    FlashCommand(p);
                    break;
            }
        }

        private void Answer(int code)
        {
            Notify(ForceUuid, new byte[] { 0, 0xFF, 0xFF, (byte)code, (byte)(code >> 8) });
        }

        private void Save(Action<State> change)
        {
            change(live);
            change(saved);
            File.WriteAllText(stateFile, JsonSerializer.Serialize(saved));
        }

        private void SetTimePerFrame(int ms)
        {
            Save(s => s.TimePerFrame = Math.Clamp(ms, 1, 255));
            clockStart = DateTime.Now;
            clockFrames = 0;
            timer?.Change(Period, Period);
        }

        private void StartStream()
        {
            if (!streaming)
            {
                Wake();
                streaming = true;
                parcelNumber = 1;
                streamFrames.Clear();
            }
        }

        private void Wake()
        {
            if (!streaming && !live.Recording)
            {
                clockStart = DateTime.Now;
                clockFrames = 0;
            }
            timer ??= new Timer(Tick, null, Period, Period);
        }

        private void Tick(object state)
        {
            lock (gate)
            {
                if (Find(Address) != this)
                {
                    timer?.Dispose();
                    timer = null;
                    return;
                }
                if (!IsOn)
                {
                    streaming = false;
                    EndRecording((byte)StopReason.BatteryEmpty, null);
                }
                var due = (long)((DateTime.Now - clockStart).TotalMilliseconds / live.TimePerFrame);
                for (; clockFrames < due && (streaming || live.Recording); clockFrames++)
                {
                    var frame = NextFrame();
                    if (streaming)
                    {
                        streamFrames.Add(frame);
                        if (streamFrames.Count == MeasPerUpdate)
                        {
                            Notify(ForceUuid, Parcel(parcelNumber++, streamFrames));
                            streamFrames.Clear();
                        }
                    }
                    if (live.Recording)
                    {
                        Record(frame);
                    }
                }
                if (!streaming && !live.Recording)
                {
                    timer?.Dispose();
                    timer = null;
                }
            }
        }

        private float[] NextFrame()
        {
            var frame = new float[SensorCount];
            var multiplier = ResolutionTable.GetMultiplierS3(live.Resolution);
            if (frames.Length > 0)
            {
                for (var i = 0; i < SensorCount; i++)
                {
                    // The zero values are taken off first, as the insole measures against its zero.
                    frame[i] = (float)Math.Max(0, frames[cursor][i] - live.Zero[i] * multiplier) * live.Correction / 1000f * live.SensorCorrections[i] / 1000f;
                }
                // The data file replays in an endless loop, wrapping to its first line after its
                // last, so the forces repeat instead of following a real load. An empty file gives
                // zero on every sensor.
                cursor = (cursor + 1) % frames.Length;
            }
            return frame;
        }

        private byte[] Parcel(byte number, List<float[]> list)
        {
            var multiplier = ResolutionTable.GetMultiplierS3(live.Resolution);
            var max = list.Max(f => f.Max());
            var scale = (int)Math.Clamp(Math.Ceiling(max * 250 / (multiplier * 254)), 1, short.MaxValue);
            var parcel = new List<byte> { number, (byte)scale, (byte)(scale >> 8) };
            foreach (var frame in list)
            {
                foreach (var force in frame)
                {
                    parcel.Add((byte)Math.Clamp(Math.Round(force * 250 / (scale * multiplier)), 0, 255));
                }
            }
            return parcel.ToArray();
        }

        private sealed class State
        {
            public string Name { get; set; }
            public int Side { get; set; }
            public int SensorType { get; set; } = 1;
            public int Layout { get; set; }
            public int TimePerFrame { get; set; } = 10;
            public int Resolution { get; set; }
            public short[] Calibration { get; set; }
            public int[] Zero { get; set; }
            public int Correction { get; set; } = 1000;
            public int[] SensorCorrections { get; set; }
            public int BlePower { get; set; }
            public bool Recording { get; set; }
        }
    }
}
