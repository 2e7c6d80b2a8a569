/*
 * Subclasses SfChart and overrides InvalidateMeasure only to call the base, so measuring behaves
 * as in SfChart.
 */
using System.Xml.Serialization;
using CommonLib.Interfaces;
using Syncfusion.SfBusyIndicator.XForms;
using Syncfusion.SfChart.XForms;
using Xamarin.Forms;
using CommonLib.Classes;

namespace loadpad.Plot
{
    public class ChartExt : SfChart
    {
        protected override void InvalidateMeasure()
        {
            base.InvalidateMeasure();
        }
    }
}
