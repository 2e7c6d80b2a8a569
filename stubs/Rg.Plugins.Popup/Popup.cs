// Stand-in for Rg.Plugins.Popup (not served): a popup stack over the current page, no drawing.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup
{
    public static class Popup
    {
        /// <summary>
        /// Empty here, so the context is ignored; the real Init prepares the platform side that
        /// draws popups.
        /// </summary>
        public static void Init(object context)
        {
        }
    }
}

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        public bool CloseWhenBackgroundIsClicked { get; set; } = true;
    }
}

namespace Rg.Plugins.Popup.Services
{
    public interface IPopupNavigation
    {
        IReadOnlyList<PopupPage> PopupStack { get; }

        Task PushAsync(PopupPage page, bool animate = true);

        Task PopAsync(bool animate = true);

        Task RemovePageAsync(PopupPage page, bool animate = true);
    }

    public static class PopupNavigation
    {
        public static IPopupNavigation Instance { get; } = new PopupStackNavigation();
    }

    internal class PopupStackNavigation : IPopupNavigation
    {
        private readonly List<PopupPage> stack = new List<PopupPage>();

        public IReadOnlyList<PopupPage> PopupStack
        {
            get
            {
                lock (stack)
                    return stack.ToArray();
            }
        }

        /// <summary>
        /// The animate argument is ignored and nothing is drawn: the page only joins the list and
        /// gets its Appearing event, where the real plugin also shows it over the current page.
        /// </summary>
        public async Task PushAsync(PopupPage page, bool animate = true)
        {
            await Device.InvokeOnMainThreadAsync(() =>
            {
                lock (stack)
                {
                    if (stack.Contains(page))
                        throw new InvalidOperationException("The page is already in the popup stack");
                    stack.Add(page);
                }
                if (page.Parent == null && Application.Current != null)
                    page.Parent = Application.Current;
                page.IsPlatformEnabled = true;
                page.SendAppearing();
            });
        }

        public async Task PopAsync(bool animate = true)
        {
            await Device.InvokeOnMainThreadAsync(() =>
            {
                PopupPage page;
                lock (stack)
                {
                    if (stack.Count == 0)
                        throw new InvalidOperationException("The popup stack is empty");
                    page = stack[stack.Count - 1];
                    stack.RemoveAt(stack.Count - 1);
                }
                page.SendDisappearing();
            });
        }

        public async Task RemovePageAsync(PopupPage page, bool animate = true)
        {
            await Device.InvokeOnMainThreadAsync(() =>
            {
                lock (stack)
                {
                    if (!stack.Remove(page))
                        throw new InvalidOperationException("The page is not in the popup stack");
                }
                page.SendDisappearing();
            });
        }
    }
}

namespace Rg.Plugins.Popup.Extensions
{
    public static class NavigationExtension
    {
        public static Task PushPopupAsync(this INavigation sender, PopupPage page, bool animate = true)
        {
            return PopupNavigation.Instance.PushAsync(page, animate);
        }

        public static Task RemovePopupPageAsync(this INavigation sender, PopupPage page, bool animate = true)
        {
            return PopupNavigation.Instance.RemovePageAsync(page, animate);
        }
    }
}
