/*
 * The data of one recording: a DataList per device keyed by device name, the acceleration samples,
 * the header and the settings they are read with.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonLib.Interfaces;

namespace CommonLib.Classes
{
    public class LibFileListClass : IFileListClass
    {
        private IGlobalSettings _settings;
        private CancellationTokenSource _calculation = new CancellationTokenSource();

        public IPdoHeader Header { get; set; } = new PdoHeader();

        /// <summary>
        /// The shared settings unless others were given to Init.
        /// </summary>
        public IGlobalSettings Settings
        {
            get => _settings ?? LibGlobalSettings.Settings;
            set => _settings = value;
        }

        public ConcurrentDictionary<string, IDataList> InsoleDataDictionary { get; set; } = new ConcurrentDictionary<string, IDataList>();

        public ThreadSafeList<AccelerationValue> AccValues { get; set; } = new ThreadSafeList<AccelerationValue>();

        /// <summary>
        /// Samples added since the last clean; a recalculation sets it to the samples held.
        /// </summary>
        public int TotalCount { get; set; }

        public int CurCount => InsoleDataDictionary.Values.Sum(l => l.Count);

        public int MaxCount => InsoleDataDictionary.Values.Select(l => l.Count).DefaultIfEmpty(0).Max();

        public float MaxForce => InsoleDataDictionary.Values.Select(l => l.MaxForce).DefaultIfEmpty(0).Max();

        public float MinTime => InsoleDataDictionary.Values.Where(l => l.Count > 0).Select(l => l.MinTime).DefaultIfEmpty(0).Min();

        public float MaxTime => InsoleDataDictionary.Values.Select(l => l.MaxTime).DefaultIfEmpty(0).Max();

        public void Init(IPdoHeader header, IGlobalSettings settings)
        {
            Header = header;
            Settings = settings;
        }

        /// <summary>
        /// The device's list, made on first use.
        /// </summary>
        public IDataList GetDataList(string name)
        {
            if (name == null)
            {
                return null;
            }

            return InsoleDataDictionary.GetOrAdd(name,
                n => new DataList(this, Header?.DeviceDescriptions?.FirstOrDefault(d => d?.DeviceName == n)));
        }

        public void AddDataList(IBaseDescription description)
        {
            GetDataList(description.DeviceName).Description = description;
        }

        public void Add(ref IMeasurementData data, string deviceName)
        {
            GetDataList(deviceName).Add(ref data);
            TotalCount++;
        }

        public IDataList GetLongerDataList()
        {
            return InsoleDataDictionary.Values.OrderByDescending(l => l.Count).FirstOrDefault();
        }

        public float GetTimeFromIndex(int index)
        {
            var list = GetLongerDataList();
            if (list == null || list.Count == 0)
            {
                return 0;
            }

            return list[Math.Clamp(index, 0, list.Count - 1)].CurrentTime;
        }

        public TimeSpan GetMeasurementTime() => TimeSpan.FromSeconds(MaxTime);

        public bool CanCalculateStatistic() => InsoleDataDictionary.Values.Any(l => l.Count > 0);

        public virtual void CleanAll()
        {
            InsoleDataDictionary.Clear();
            CleanValues();
        }

        public virtual void CleanValues()
        {
            AccValues?.Clear();
            TotalCount = 0;
        }

        public void TrimBadData()
        {
            foreach (var list in InsoleDataDictionary.Values)
            {
                list.TrimBadData();
            }
        }

        /// <summary>
        /// Recalculates every list in parallel; false when CloseCalc cancelled it.
        /// </summary>
        public async Task<bool> Recalculate()
        {
            var token = _calculation.Token;
            var lists = InsoleDataDictionary.Values.ToList();
            await Task.WhenAll(lists.Select(l => Task.Run(() => l.Recalculate(token)))).ConfigureAwait(false);
            if (token.IsCancellationRequested)
            {
                return false;
            }

            foreach (var list in lists)
            {
                list.FinalizeStatistic();
            }

            TotalCount = CurCount;
            return true;
        }

        /// <summary>
        /// Cancels a running recalculation.
        /// </summary>
        public void CloseCalc()
        {
            _calculation.Cancel();
            _calculation = new CancellationTokenSource();
        }
    }
}
