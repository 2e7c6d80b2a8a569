/*
 * Builds an editable table of a device's sensor zones, with one row per sensor holding a tappable
 * colour swatch, a name entry bound to that zone and, in pressure mode, an area entry. The grid is
 * rebuilt each time the page appears and after a colour is picked. Area entries are kept in a
 * dictionary keyed by sensor index, so leaving the page can copy their text into the zones, trim
 * the names and save the device. Picking a colour subscribes to the colour page's message before
 * pushing that page, and the handler unsubscribes itself before storing the colour.
 */
using loadpad.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace loadpad
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AreasConfigPage : ContentPage
    {
        readonly IBleDevice _currentDevice;

        /// <summary>
        /// Area entries keyed by sensor index; null unless pressure mode was on at construction, so
        /// each use sits behind the same setting check.
        /// </summary>
        readonly Dictionary<int, Entry> areas;

        public AreasConfigPage(IBleDevice device)
        {
            InitializeComponent();
            _currentDevice = device;
            Title = _currentDevice.FriendlyName;
            BindingContext = _currentDevice;

            areas = null;
            if (CommonLib.Classes.LibGlobalSettings.Settings.PressureInsteadOfForces)
            {
                areas = new Dictionary<int, Entry>();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            CreateGrid();
        }

        protected override void OnDisappearing()
        {
            // Saving here writes trimmed names and parsed areas back before the page goes away.
            Save();
            base.OnDisappearing();
        }

        private void CreateGrid()
        {
            areas?.Clear();
            // Batching lets all removals and additions apply as one layout pass.
            AreasGrid.BatchBegin();
            try
            {
                foreach (var oldView in AreasGrid.Children.ToList())
                {
                    // Row 0 is kept, and only rows below it are removed and trimmed, so repeated
                    // calls rebuild rather than pile up rows.
                    if (Grid.GetRow(oldView) > 0)
                    {
                        AreasGrid.Children.Remove(oldView);
                    }
                }
                while(AreasGrid.RowDefinitions.Count > 1)
                {
                    AreasGrid.RowDefinitions.RemoveAt(AreasGrid.RowDefinitions.Count - 1);
                }
                for (int i = 0; i < _currentDevice.SensorCount; i++)
                {
                    AreasGrid.RowDefinitions.Add(new RowDefinition { Height = 50 });
                }
                for (int i = 0; i < _currentDevice.SensorCount; i++)
                {
                    var zoneColor = new BoxView
                    {
                        BindingContext = _currentDevice,
                        MinimumWidthRequest = 50,
                        Margin = 4,
                        AutomationId = i.ToString(),
                    };
                    zoneColor.SetBinding(BoxView.BackgroundColorProperty, $"PdoZones[{i}].ZoneColor");

                    var colorGestureRecognizer = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
                    colorGestureRecognizer.Tapped += (sender, e) => AreaColorButtonClicked(sender, e);
                    zoneColor.GestureRecognizers.Add(colorGestureRecognizer);
                    // Data rows start at 1 because the clearing step keeps row 0.
                    AreasGrid.Children.Add(zoneColor, 0, i+1);

                    var entry = new Entry
                    {
                        Keyboard = Keyboard.Default,
                        BindingContext = _currentDevice,
                        MinimumWidthRequest = 200,
                        Margin = 4,
                    };
                    entry.SetBinding(Entry.TextProperty, $"PdoZones[{i}].Name");
                    AreasGrid.Children.Add(entry, 1, i+1);

                    if (CommonLib.Classes.LibGlobalSettings.Settings.PressureInsteadOfForces)
                    {
                        // The area entry is not bound, so it starts from the zone's stored value
                        // and is read back only in Save.
                        var area = new Entry
                        {
                            Keyboard = App.IsAndroid ? Keyboard.Telephone : Keyboard.Numeric,
                            Margin = 4,
                            Text = _currentDevice.PdoZones[i].Area.Value.ToString(),
                        };
                        area.TextChanged += EntryTextChanged;
                        AreasGrid.Children.Add(area, 2, i+1);
                        areas.Add(i, area);
                    }
                }
                if (CommonLib.Classes.LibGlobalSettings.Settings.PressureInsteadOfForces)
                {
                    AreasGrid.ColumnDefinitions[2].Width = new GridLength(2, GridUnitType.Star);
                }
                else
                {
                    // Column 2 collapses to zero width when area entries are not shown.
                    AreasGrid.ColumnDefinitions[2].Width = 0;
                }
            }
            finally
            {
                AreasGrid.BatchCommit();
            }
        }

        private void EntryTextChanged(object sender, TextChangedEventArgs e)
        {
            // Text of one character or less has no leading zero worth stripping.
            if (e.NewTextValue?.Length < 2) return;
            // Drops a leading zero before another character, so "05" becomes "5", while "0.5",
            // "0,5" and "00" are kept.
            if (e.NewTextValue[0] == '0' &&
                e.NewTextValue[1] != '0' &&
                e.NewTextValue[1] != '.' &&
                e.NewTextValue[1] != ',')
            {
                ((Entry)sender).Text = e.NewTextValue.Substring(1);
            }
        }

        private void Save()
        {
            for (int i = 0; i < _currentDevice.SensorCount; i++)
            {
                // Names are trimmed before saving, so surrounding spaces typed into the bound
                // entries are not stored.
                _currentDevice.Zones[i].Name = _currentDevice.Zones[i].Name.Trim();
            }
            if (CommonLib.Classes.LibGlobalSettings.Settings.PressureInsteadOfForces)
            {
                foreach (KeyValuePair<int, Entry> entry in areas)
                {
                    // Each area's text is parsed with SafeStringToFloat and written to the zone
                    // with the same index.
                    _currentDevice.Zones[entry.Key].Area.Value = Helpers.Utilities.SafeStringToFloat(entry.Value.Text);
                }
            }
            _currentDevice.Save();
        }

        private async void AreaColorButtonClicked(object sender, EventArgs e)
        {
            var index = int.Parse(((BoxView)sender).AutomationId);
            var current = _currentDevice.PdoZones[index].ZoneColor;
            // Subscribing before the push ensures the colour page's message is caught, and
            // unsubscribing first keeps the handler to one run per pick.
            MessagingCenter.Subscribe<SelectColorPage>(this, "ColorSelected", (obj) => {
                MessagingCenter.Unsubscribe<SelectColorPage>(this, "ColorSelected");
                _currentDevice.PdoZones[index].ZoneColor = obj.Selected;
                _currentDevice.Save();
                // Rebuilding also refills the area entries from the zones' stored values.
                CreateGrid();
            });
            await Navigation.PushAsync(new SelectColorPage(current), false);
        }
    }
}
