/*
 * Builds a read-only table of dropped frames, with one grid row per device in PdoDataset.PD. Each
 * row shows the device name, its drop count and its drop percentage, all read from
 * FileListClass.FLC. The two TimeSpan properties expose FLC's time range for XAML bindings.
 */
using System;
using loadpad.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace loadpad.Popup
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DroppedFramePage
    {

        /// <summary>
        /// MinTime and MaxTime are treated as seconds. For example, 90 becomes 00:01:30.
        /// </summary>
        public TimeSpan TimeFromTS => TimeSpan.FromSeconds(FileListClass.FLC.MinTime);
        public TimeSpan TimeToTS => TimeSpan.FromSeconds(FileListClass.FLC.MaxTime);


        public DroppedFramePage()
        {
            // The binding context is set before the XAML loads, so bindings to TimeFromTS and
            // TimeToTS resolve during InitializeComponent.
            BindingContext = this;
            InitializeComponent();

            // The layout work is batched, and the commit sits in finally so it runs even if
            // building a row throws.
            DataGrid.BatchBegin();
            try
            {
                DataGrid.Children.Clear();
                DataGrid.RowDefinitions.Clear();
                // Each row is 30 units high. Columns 0, 1 and 2 hold the name, the drops and the
                // percent.
                for (var i = 0; i < PdoDataset.PD.DevicesCount; i++)
                    DataGrid.RowDefinitions.Add(new RowDefinition { Height = 30 });
                for (var b = 0; b < PdoDataset.PD.DevicesCount; b++)
                {
                    var dev = PdoDataset.PD.DeviceDescriptions[b];
                    var nameLabel = new Label { Text = dev.DeviceName };
                    DataGrid.Children.Add(nameLabel, 0, b);
                    var dropsLabel = new Label { Text = FileListClass.FLC.GetDataList(dev.DeviceName).DropQty.ToString() };
                    DataGrid.Children.Add(dropsLabel, 1, b);
                    // The percentage is rounded to two places, so 3.14159 shows as 3.14.
                    var percentLabel = new Label { Text = Math.Round(FileListClass.FLC.GetDataList(dev.DeviceName).DropQtyPercent, 2).ToString() };
                    DataGrid.Children.Add(percentLabel, 2, b);
                }
            }
            finally
            {
                DataGrid.BatchCommit();
            }
        }
    }
}
