/*
 * Shows one shared busy popup over a page and feeds it a percentage that only rises. Show claims a
 * lock-guarded visible flag, stores the page and pushes the popup. Percent updates the label only
 * while the popup is visible. Hide clears the flag and, unless a Show claimed it again meanwhile,
 * releases the instance, removes the popup and awaits its closing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Syncfusion.SfBusyIndicator.XForms;

namespace loadpad.Popup
{
    public partial class LoadIndicator : PopupWithWait
    {
        /// <summary>
        /// Set and cleared under _lock, so a second Show while the popup is visible returns at
        /// once.
        /// </summary>
        static bool isVisible = false;
        static LoadIndicator indicator;
        static readonly object _lock = new object();

        static Xamarin.Forms.Page parentPage;
        /// <summary>
        /// Highest percentage shown so far; reset to 0 each time the popup appears.
        /// </summary>
        static int CurrValue;

        LoadIndicator()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            CurrValue = 0;
            BusyIndicator.IsBusy = true;
        }
        protected override void OnDisappearing()
        {
            BusyIndicator.IsBusy = false;
            base.OnDisappearing();
        }

        public static void Percent(int value)
        {
            if (!isVisible)
                return;

            if (value > 100) value = 100;
            // Lower or equal values are ignored and values above 100 are capped. For example, 40
            // then 35 leaves 40, and 150 shows 100.
            if (CurrValue >= value) return;

            CurrValue = value;
            var str = CurrValue.ToString();
            Helpers.Utilities.UpdateProgress(indicator.BusyIndicator, str + " %");
            App.Logger.WriteDebugLog("Percent: " + str, false);
        }

        public static async Task Show(Xamarin.Forms.Page page, string message = "")
        {
            lock (_lock)
            {
                if (isVisible)
                    return;

                isVisible = true;
            }

            parentPage = page;
            // An instance that still exists is not pushed again.
            if (indicator == null)
            {
                indicator = new LoadIndicator();
                Helpers.Utilities.ShowProgress(indicator.BusyIndicator, message, true);
                await Rg.Plugins.Popup.Extensions.NavigationExtension.PushPopupAsync(parentPage.Navigation, indicator, true);
            }
        }

        public static async Task Hide()
        {
            try
            {
                lock (_lock)
                {
                    if (!isVisible)
                        return;

                    isVisible = false;
                }

                await Task.Delay(100);

                // A Show during the delay keeps the popup that is still shown. Otherwise this Hide
                // takes the instance and its page over, so a Show while it closes pushes a fresh
                // one instead of counting on the closing one.
                LoadIndicator closing;
                Xamarin.Forms.Page closingPage;
                lock (_lock)
                {
                    if (isVisible)
                        return;

                    closing = indicator;
                    closingPage = parentPage;
                    indicator = null;
                    parentPage = null;
                }

                if (closingPage != null)
                {
                    // Removal is attempted only while a LoadIndicator is still on the popup stack.
                    if (Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack.Any(page => page is LoadIndicator))
                        await Rg.Plugins.Popup.Extensions.NavigationExtension.RemovePopupPageAsync(closingPage.Navigation, closing, true);
                }

                if (closing != null)
                {
                    Helpers.Utilities.HideProgress(closing.BusyIndicator);
                    // Waits until OnDisappearing completes the close task.
                    if (closing.PopupClosedTask != null)
                        await closing.PopupClosedTask;
                }
            }
            catch (Exception e)
            {
                // Errors are reported, not rethrown, so Hide does not fail its caller.
                Helpers.Utilities.TrackError(e);
            }
        }
    }
}
