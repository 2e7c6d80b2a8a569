// Stand-in for Syncfusion.XForms.PopupLayout: a popup that opens and closes, builds its views from templates and presses its buttons, drawing nothing.
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;

namespace Syncfusion.SfPopupLayout.XForms
{
    public static class PopupLayoutNamespace
    {
    }
}

namespace Syncfusion.XForms.PopupLayout
{
    public enum AutoSizeMode
    {
        None,
        Height
    }

    public enum AppearanceMode
    {
        OneButton,
        TwoButton
    }

    public class SfPopupLayout : ContentView
    {
        private static readonly List<SfPopupLayout> open = new List<SfPopupLayout>();

        public static readonly BindableProperty IsOpenProperty =
            BindableProperty.Create(nameof(IsOpen), typeof(bool), typeof(SfPopupLayout), false,
                propertyChanged: (b, o, n) => ((SfPopupLayout)b).OnIsOpenChanged((bool)n));

        public SfPopupLayout()
        {
            PopupView = new PopupView { Parent = this };
        }

        public event EventHandler Closed;

        // The popups open now, oldest first.
        public static SfPopupLayout[] OpenPopups
        {
            get
            {
                lock (open)
                {
                    return open.ToArray();
                }
            }
        }

        public PopupView PopupView { get; }

        public bool ShowOverlayAlways { get; set; }

        public bool StaysOpen { get; set; }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        /// <summary>
        /// The argument is ignored and the popup opens as it does for IsOpen = true, unlike
        /// Syncfusion's SfPopupLayout, where Show(bool) chooses whether the popup is shown full
        /// screen.
        /// </summary>
        public void Show(bool value)
        {
            IsOpen = true;
        }

        /// <summary>
        /// The point is ignored and the popup simply opens, unlike Syncfusion's SfPopupLayout,
        /// which shows the popup at the given x and y.
        /// </summary>
        public void Show(double x, double y)
        {
            IsOpen = true;
        }

        public void Dismiss()
        {
            IsOpen = false;
        }

        private void OnIsOpenChanged(bool isOpen)
        {
            if (isOpen)
            {
                PopupView.Build(this);
                lock (open)
                {
                    open.Add(this);
                }
                return;
            }
            lock (open)
            {
                open.Remove(this);
            }
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class PopupView : ContentView
    {
        public AutoSizeMode AutoSizeMode { get; set; }

        public AppearanceMode AppearanceMode { get; set; }

        public bool ShowCloseButton { get; set; } = true;

        public bool ShowHeader { get; set; } = true;

        public bool ShowFooter { get; set; } = true;

        public DataTemplate HeaderTemplate { get; set; }

        public DataTemplate ContentTemplate { get; set; }

        public string AcceptButtonText { get; set; } = "Accept";

        public string DeclineButtonText { get; set; } = "Decline";

        public ICommand AcceptCommand { get; set; }

        public ICommand DeclineCommand { get; set; }

        // Content becomes the header, the body and the footer buttons, made once each time the popup opens.
        internal void Build(SfPopupLayout popup)
        {
            var layout = new StackLayout();
            if (ShowHeader && HeaderTemplate != null)
            {
                layout.Children.Add((View)HeaderTemplate.CreateContent());
            }
            if (ContentTemplate != null)
            {
                layout.Children.Add((View)ContentTemplate.CreateContent());
            }
            if (ShowFooter)
            {
                var footer = new StackLayout { Orientation = StackOrientation.Horizontal };
                if (AppearanceMode == AppearanceMode.TwoButton)
                {
                    footer.Children.Add(CreateButton(popup, DeclineButtonText, DeclineCommand));
                }
                footer.Children.Add(CreateButton(popup, AcceptButtonText, AcceptCommand));
                layout.Children.Add(footer);
            }
            Content = layout;
        }

        // A press runs the button's command with the popup as its parameter, then closes the popup.
        private static Button CreateButton(SfPopupLayout popup, string text, ICommand command)
        {
            var button = new Button { Text = text };
            button.Clicked += (s, e) =>
            {
                if (command != null && command.CanExecute(popup))
                {
                    command.Execute(popup);
                }
                popup.IsOpen = false;
            };
            return button;
        }
    }
}
