/*
 * Shows a modal two-button popup and returns true only when the accept command closed it. Both
 * Show overloads go through InternalShow, and the text overload wraps its message in a label
 * template. InternalShow builds the popup, sets App.IsModal, resets the shared result to Cancel,
 * shows the popup and polls until it is no longer open. The static commands write Ok or Cancel
 * into that same field and close the popup, which ends the wait.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommonLib.Classes;
using Microsoft.AppCenter.Crashes;
using Syncfusion.XForms.PopupLayout;
using Xamarin.Forms;

namespace loadpad.Popup
{
    public static class TwoButtonsDialog
    {

        /// <summary>
        /// These commands are created once and reused by every dialog. For that reason they record
        /// the outcome in the static field rather than in any one popup.
        /// </summary>
        private static readonly ICommand okCommand = new Command(obj =>
        {
            result = DialogResult.Ok;
            ClosePopup(obj);
        });

        private static readonly ICommand cancelCommand = new Command(obj =>
        {
            result = DialogResult.Cancel;
            ClosePopup(obj);
        });

        /// <summary>
        /// Written by the two commands and read after InternalShow's polling loop sees the popup
        /// closed. One field serves all dialogs.
        /// </summary>
        private static DialogResult result;



        /// <summary>
        /// Does nothing unless the command parameter is an SfPopupLayout, though the result has
        /// already been set either way. Clearing IsOpen is what ends InternalShow's loop, and
        /// App.IsModal is reset here rather than after the wait.
        /// </summary>
        private static void ClosePopup(object obj)
        {
            if (obj is SfPopupLayout popup)
            {
                popup.IsOpen = popup.IsVisible = false;
                App.IsModal = false;
                popup.Dismiss();
            }
        }

        private static async Task<bool> InternalShow(DataTemplate template, string title = "",
                                         string okButtonText = "ok", string cancelButtonText = "cancel")
        {
            // The popup is parented to the top page of the navigation stack, or to null if the
            // stack is empty.
            var popup = new SfPopupLayout() { ShowOverlayAlways = true, Parent = Application.Current.MainPage.Navigation.NavigationStack.LastOrDefault(), StaysOpen = true };
            popup.PopupView.AutoSizeMode = AutoSizeMode.Height;
            popup.PopupView.WidthRequest = 340;
            popup.PopupView.ShowCloseButton = false;
            popup.PopupView.ShowHeader = true;
            popup.PopupView.ShowFooter = true;
            popup.PopupView.Margin = 8;

            popup.PopupView.HeaderTemplate = new DataTemplate(() =>
            {
                var headerStackLayout = new StackLayout()
                { Orientation = StackOrientation.Vertical, BackgroundColor = Color.White, Margin = 8 };

                // An empty or whitespace title falls back to the program caption.
                Label label = new Label()
                {
                    Text = string.IsNullOrWhiteSpace(title) ? Consts.ProgramCaption : title,
                    TextColor = Color.Black,
                    FontSize = 18,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center
                };
                headerStackLayout.Children.Add(label);

                return headerStackLayout;
            });
            popup.PopupView.AcceptButtonText = okButtonText;
            popup.PopupView.AcceptCommand = okCommand;
            popup.PopupView.DeclineButtonText = cancelButtonText;
            popup.PopupView.DeclineCommand = cancelCommand;
            popup.PopupView.AppearanceMode = AppearanceMode.TwoButton;
            popup.PopupView.ContentTemplate = template;
            App.IsModal = true;

            // A popup closed other than by its buttons is not confirmed, whatever an earlier
            // dialog returned.
            result = DialogResult.Cancel;
            popup.Show(false);
            // Polls every 100 ms instead of awaiting an event. The loop ends once IsOpen is false,
            // and the result read then decides the return value.
            while (popup != null && popup.IsOpen)
            {
                await Task.Delay(100);
            }
            return result == DialogResult.Ok;
        }

        /// <summary>
        /// The public defaults "Ok" and "Cancel" are always passed on. InternalShow's lowercase
        /// defaults therefore apply only to direct calls to it.
        /// </summary>
        public static async Task<bool> Show(DataTemplate template, string title = "",
                                         string okButtonText = "Ok", string cancelButtonText = "Cancel")
        {
            return await InternalShow(template, title, okButtonText, cancelButtonText);
        }

        public static async Task<bool> Show(string text, string title = "",
                                         string okButtonText = "Ok", string cancelButtonText = "Cancel")
        {
            return await InternalShow(new DataTemplate(() =>
            {
                var contentStackLayout = new StackLayout()
                { Orientation = StackOrientation.Vertical, BackgroundColor = Color.White, Margin = new Thickness(10, 10, 10, 4) };

                Label label = new Label()
                {
                    Text = text,
                    HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Start,
                    VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                    FontSize = 16,
                    Margin = new Thickness(14, 4, 14, 4),
                    TextColor = Color.Black
                };
                contentStackLayout.Children.Add(label);

                return contentStackLayout;
            }), title, okButtonText, cancelButtonText);
        }



    }
}
