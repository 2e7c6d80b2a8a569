/*
 * Builds a statistics popup whose grid lists contact percentages per device or sensor area, below
 * four fixed header rows. The constructor stores the bundle and binds to it. It then fills the
 * grid from bundle.Statistics in order. Finally it sets the limit labels, with a kPa suffix when
 * pressure is present and N otherwise.
 */
using CommonLib.Classes;
using CommonLib.Classes.Mathematics;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms.Xaml;

namespace loadpad.Popup
{
	public partial class StatisticPageBW : PopupWithWait
    {
		private readonly TotalStatistic bundle;

		public StatisticPageBW(TotalStatistic bundle)
		{
			InitializeComponent();
			this.bundle = bundle;
            BindingContext = bundle;

            SetupGrid();

            string suffix = LibGlobalSettings.Settings.IsPressurePresent ? " kPa" : " N";
            LowerLabel.Text = LibGlobalSettings.Settings.GetLowerLimit() + suffix;
            UpperLabel.Text = LibGlobalSettings.Settings.GetUpperLimit() + suffix;
        }


        private void SetupGrid()
        {
            // Row index for the next data line. It starts at 5 and each written line raises it by
            // one. Its final value sets the outer height at 24 units per step.
            byte counter = 5;

            void SetupOneLabel(int col, string text)
            {
                var label = new Xamarin.Forms.Label() 
                { 
                    Text = text,
                    Margin = new Xamarin.Forms.Thickness(2, 0, 0, 0)
                };
                MainGrid.Children.Add(label);
                Xamarin.Forms.Grid.SetColumn(label, col);
                Xamarin.Forms.Grid.SetRow(label, counter);
                MainGrid.RowDefinitions.Add(new Xamarin.Forms.RowDefinition() { Height = 24 });
            }

            void SetupForOneDevice(SingleStatistic statistic)
            {

                // Fills columns 1 to 3 from ContactInPercents[col], with two decimals. Index 0
                // holds the device-wide values and index i+1 those of area i.
                void SetupLabels(byte col)
                {
                    for (byte i = 0; i < 3; i++)
                    {
                        SetupOneLabel(i + 1, $"{statistic.ContactInPercents[col][i]:F2}");
                    }
                }
                // The device-wide line is skipped only when pressure is present and there is more
                // than one sensor. Example: with SensorCount 3, pressure gives three area lines;
                // without pressure it gives one device line plus three, so counter rises by 4.
                if ((LibGlobalSettings.Settings.IsPressurePresent && statistic.SensorCount == 1) || !LibGlobalSettings.Settings.IsPressurePresent)
                {
                    SetupOneLabel(0, statistic.DeviceName);
                    SetupLabels(0);
                    counter++;
                }
                if (statistic.SensorCount == 1)
                {
                    return;
                }
                for (byte i = 0; i < statistic.SensorCount; i++)
                {
                    SetupOneLabel(0, statistic.DeviceName + "- " + statistic.AreaName(i));
                    SetupLabels((byte)(i + 1));
                    counter++;
                }
            }


            MainGrid.RowDefinitions.Clear();
            MainGrid.RowDefinitions.Add(new Xamarin.Forms.RowDefinition() { Height = 20 });
            MainGrid.RowDefinitions.Add(new Xamarin.Forms.RowDefinition() { Height = 20 });
            MainGrid.RowDefinitions.Add(new Xamarin.Forms.RowDefinition() { Height = 4 });
            MainGrid.RowDefinitions.Add(new Xamarin.Forms.RowDefinition() { Height = 24 });

            foreach (var statistic in bundle.Statistics)
            {
                SetupForOneDevice(statistic);
            }


            // For example, two single-sensor devices leave counter at 7, so the height requested
            // is 168.
            OuterGrid.HeightRequest = counter * 24;                 
        }
    }
}
