/*
 * Keeps the paired measuring devices as an observable collection and stores the list in settings.
 * Save writes a count, one address key per slot and each device's own data. Load rebuilds the
 * devices from those addresses through the dependency service. Both call SortDevices, which
 * reorders the list in place, so the stored order is the display order. Copies from GetTempList
 * are used wherever devices are enumerated lazily or across awaits.
 */
using CommonLib.Classes;
using loadpad.Interfaces;
using Plugin.Settings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

#nullable enable

namespace loadpad
{
    public class NovelDevicesList : ObservableCollection<IBleDevice>, INotifyPropertyChanged
    {
        private readonly object locker = new object();

        public byte SelectedDevicesCount
        {
            get
            {
                return (byte)GetTempList().Count(device => device.IsSelected == true);
            }
        }

        public IEnumerable<IBleDevice> GetConnected()
        {
            // Where runs lazily over a copy taken now, so later changes to the list can't break
            // enumeration, but IsConnected is read only when enumerated.
            return GetTempList().Where(device => device.IsConnected == true);
        }

        public async Task Save()
        {
            SortDevices();
            // Load reads keys Device0 up to DevicesCount minus one, so stale keys past a smaller
            // count are ignored.
            CrossSettings.Current.AddOrUpdateValue("DevicesCount", Items.Count);
            for (int i = 0; i < Items.Count; i++)
            {
                CrossSettings.Current.AddOrUpdateValue("Device" + i, Items[i].Address);
                Items[i].Save();
            }
            await Application.Current.SavePropertiesAsync();
        }

        public void Load()
        {
            // Clearing and adding through Items raises no collection events; the Reset sent by
            // SortDevices at the end notifies bindings.
            Items.Clear();
            int iCount = CrossSettings.Current.GetValueOrDefault("DevicesCount", 0);
            for (int i = 0; i < iCount; i++)
            {
                string strDevice = CrossSettings.Current.GetValueOrDefault("Device" + i, "");
                // Blank addresses are skipped, so fewer devices than the stored count may load.
                if (!String.IsNullOrWhiteSpace(strDevice))
                {
                    IBleDevice device = DependencyService.Get<IBleDeviceCreator>().CreateDevice(this, strDevice);
                    device.Load();
                    Items.Add(device);
                }
            }
            SortDevices();
        }

        public IBleDevice? FindByAddress(string address)
        {
            foreach (IBleDevice device in Items)
            {
                if (device.Address == address)
                {
                    return device;
                }
            }
            return null;
        }

        public bool CheckSelectedDevicesCount
        {
            get
            {
                byte selectedCount = this.SelectedDevicesCount;
                // For example, 0 gives false, 6 gives true and 7 gives false.
                return ((selectedCount <= Consts.MaxConnectionsCount) && (selectedCount > 0));
            }
        }

        public bool AreAllSelectedDevicesConnected
        {
            get
            {
                // Unselected devices always pass, so this is also true when nothing is selected;
                // check CheckSelectedDevicesCount as well.
                return Items.All(device => device.IsSelected == false || device.IsConnected == true);
            }
        }

        /// <summary>
        /// Lists the address of every ready device
        /// </summary>
        /// <returns>One line per ready device with its address followed by ";"</returns>
        public string GetListState()
        {
            var stringBuilder = new StringBuilder();
            foreach (IBleDevice device in Items)
            {
                if (device.Ready)
                {
                    // AppendLine puts a line break after each ";".
                    stringBuilder.AppendLine(device.Address + ";");
                }
            }
            return stringBuilder.ToString();
        }

        public void RegisterPage(ICallback page)
        {
            foreach (IBleDevice device in Items)
            {
                device.RegisterCallback(page);
            }
        }

        public void UnregisterPage(ICallback page)
        {
            foreach (IBleDevice device in Items)
            {
                device.UnregisterCallback(page);
            }
        }

        public void DoCollectionChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(e);
        }

        public void DoCollectionChanged()
        {
            OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }

        public void SortDevices()
        {
            lock (locker)
            {
                // Descending on the bool puts connected devices first, then LeftRight and Name
                // ascending; the lock only keeps concurrent SortDevices calls apart.
                IOrderedEnumerable<IBleDevice> ordered = Items.OrderByDescending(d => d.IsConnected).ThenBy(d => d.LeftRight).ThenBy(d => d.Name);

                int index = 0;
                foreach (IBleDevice device in ordered)
                {
                    // OrderBy buffers the source when enumeration starts, so moving items
                    // meanwhile is allowed; each device goes to the next slot, e.g. [B, A] becomes
                    // [A, B] after moving A from 1 to 0.
                    Move(IndexOf(device), index++);
                }
                DoCollectionChanged();
            }
        }

        public async Task<bool> DisconnectAll()
        {
            List<IBleDevice> devices = GetTempList();
            foreach (IBleDevice device in devices)
            {
                if (device.IsConnected)
                {
                    device.Disconnect();
                    // Waits 100 ms after each disconnect; the method always returns true.
                    await Task.Delay(100);
                }
            }
            return true;
        }

        public List<IBleDevice> GetTempList()
        {
            // Only the list is new; it holds the same device objects.
            return Items.Select(d => d).ToList();
        }

        /// <summary>
        /// RaisePropertyChanged raises this event, and so does every change the base collection
        /// reports (Count, Item[], DoCollectionChanged(sender, e)).
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            PropertyChanged?.Invoke(this, e);
        }

        public virtual void RaisePropertyChanged(string aName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(aName));
        }
    }
}
