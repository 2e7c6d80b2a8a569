/*
 * Shows a popup that summarizes per-device statistics from a TotalStatistic bundle. The
 * constructor binds the bundle and the global settings, then fills two grids. The first grid has
 * one row per device with step count, contact time, peak force, loading rate and force-time
 * integral. The second grid shows contact values in three named areas, only for devices with more
 * than one sensor. Body weight and threshold come from the shared PdoDataset.PD, and the contacts
 * row of the outer layout is collapsed when no device qualifies.
 */
using System;
using System.Linq;
using CommonLib.Classes;
using CommonLib.Classes.Mathematics;
using CommonLib.Interfaces;
using loadpad.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace loadpad.Popup
{
    public partial class StatisticLargePage : PopupWithWait
	{
	    /// <summary>
	    /// Kept so FillDataGrid can read Statistics after construction; it is also the page's
	    /// BindingContext.
	    /// </summary>
	    private readonly TotalStatistic bundle;

        public StatisticLargePage( TotalStatistic bundle )
        {
            InitializeComponent();
            this.bundle = bundle;
            BindingContext = bundle;
            // This row binds to the global settings instead of the bundle.
            ThirdRow.BindingContext = LibGlobalSettings.Settings;

            // Runs after InitializeComponent, because it needs the named grids to exist.
            FillDataGrid();

            var bodyW         = Utilities.ConvertWeight( PdoDataset.PD.BodyWeight, WeightUnits.N, LibGlobalSettings.Settings.Units );
            // Converted from newtons to the user's unit, then rounded to one decimal: 70.456
            // becomes 70.5.
            bodyW             = (float) Math.Round( bodyW, 1 );
            BodyWeightLabel.Text = bodyW.ToString();
            // The threshold is shown as stored, with no unit conversion, unlike the body weight.
            ThresholdLabel.Text  = PdoDataset.PD.Threshold.ToString();
            // The leading space keeps the unit apart from the number in the label before it.
            BWUnits.Text         = " " + LibGlobalSettings.Settings.Units;
        }

        private void FillDataGrid()
        {
            // The try/finally makes sure the batch is committed even if building a row throws.
            DataGrid.BatchBegin();
            try
            {
                DataGrid.Children.Clear();
                DataGrid.RowDefinitions.Clear();

                // Clearing first means each statistic gets exactly one 16-unit row, and repeated
                // fills do not stack rows.
                foreach (var unused in bundle.Statistics)
                    DataGrid.RowDefinitions.Add( new RowDefinition { Height = new GridLength( 16 ) } );

                for (var i = 0; i < bundle.Statistics.Length; i++)
                {
                    var single = bundle.Statistics[i];
                    var label  = new Label { Text = single.DeviceName, Margin = new Thickness( 0, 0, 0, 0 ) };
                    DataGrid.Children.Add( label, 0, i );

                    label = new Label();
                    label.SetText( single.StepCount, 0 );
                    DataGrid.Children.Add( label, 1, i );

                    label = new Label();
                    label.SetText( single.AverageContactTime, 0 );
                    DataGrid.Children.Add( label, 2, i );

                    label =  new Label();
                    var value = single.AveragePeakForce;
                    // With pressure on, force becomes force over area times 1000; for example, 500
                    // with area 0.02 gives 500 / 20 = 25, shown with one decimal.
                    if ( LibGlobalSettings.Settings.IsPressurePresent )
                    {
                        value /= single.Header.TotalArea * 1000;
                    }
                    label.SetText( value, 1 );
                    DataGrid.Children.Add( label, 3, i );

                    label = new Label();
                    label.SetText( single.AverageLoadingRate, 0 );
                    DataGrid.Children.Add( label, 4, i );

                    label = new Label();
                    label.SetText( single.ForceTimeIntegral, 1 );
                    DataGrid.Children.Add( label, 5, i );
                }
            }
            finally
            {
                DataGrid.BatchCommit();
            }

            // Only devices with more than one sensor get a row in the contacts table.
            var list = bundle.Statistics.Where( e => e.SensorCount > 1 ).ToList();
            // ToList never returns null, so in effect only the count is tested.
            if (list?.Count > 0)
            {
                ContactsGrid.BatchBegin();
                try
                {
                    foreach (var unused in list)
                    {
                        ContactsGrid.RowDefinitions.Add( new RowDefinition { Height = new GridLength( 16 ) } );
                    }

                    var maxSensors = list.Select( single => single.SensorCount ).Max();
                    // The device with the most sensors supplies the three area names used both for
                    // the headers and for every device's lookups; on a tie, the first one in list
                    // order wins.
                    var single     = list.Where( s => s.SensorCount == maxSensors ).FirstOrDefault();
                    for ( var i = 0; i < list.Count; i++ )
                    {
                        var          stat  = list[i];
                        var          label = new Label { Text = stat.DeviceName, Margin = new Thickness( 2, 0, 0, 0 ) };
                        ContactsGrid.Children.Add( label, 0, i + 2 );

                        // Area headers are written once, on the first pass, into row 1 at columns
                        // 1 to 3; device rows start at row 2.
                        if ( i == 0 )
                        {
                            for ( byte b = 0; b < 3; b++ )
                            {
                                label = new Label { Text = single.AreaName( b ), FontAttributes = FontAttributes.Bold };
                                ContactsGrid.Children.Add( label, b + 1, 1 );
                            }
                        }

                        for ( byte j = 0; j < 3; j++ )
                        {
                            // Each value is found by the reference device's area name and
                            // formatted with two decimals.
                            var text = stat.GetContactInAreaByName( single.AreaName( j ) ).ToString( "F02" );
                            label    = new Label { Text = text };
                            ContactsGrid.Children.Add( label, j + 1, i + 2 );
                        }
                    }
                }
                finally
                {
                    ContactsGrid.BatchCommit();
                }
            }
            else
                OuterGrid.RowDefinitions[6].Height = 0;
        }

        /// <summary>
        /// The body is empty, so a size change triggers nothing here.
        /// </summary>
        private void OnPageSizeChanged( object sender, EventArgs args )
        {
        }
	}
}
