/*
 * Base popup that marks the app as modal while it is shown and exposes a task that completes when
 * it disappears. Each appearing creates a new completion source and subscribes to a message that
 * pops the top popup. Disappearing completes the task and clears the flag.
 */
using System;
using System.Threading.Tasks;

using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;


namespace loadpad.Popup
{
    public partial class PopupWithWait : PopupPage
    {
        protected TaskCompletionSource<bool> taskCompletionSource;
        public Task PopupClosedTask
        {
            get { return taskCompletionSource.Task; }
        }

        public PopupWithWait()
        {
            InitializeComponent();
            CloseWhenBackgroundIsClicked = true;
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            taskCompletionSource = new TaskCompletionSource<bool>();
            App.IsModal = true;

            // The handler unsubscribes before popping, so one message closes at most one popup.
            MessagingCenter.Subscribe<Object>(this, nameof(PopupWithWait), async (obj) =>
            {
                MessagingCenter.Unsubscribe<Object>(this, nameof(PopupWithWait));
                await PopupNavigation.Instance.PopAsync(false);
            });
        }
        protected override void OnDisappearing()
        {
            MessagingCenter.Unsubscribe<Object>(this, nameof(PopupWithWait));
            taskCompletionSource.SetResult(true);
            App.IsModal = false;
            base.OnDisappearing();
        }
    }
}
