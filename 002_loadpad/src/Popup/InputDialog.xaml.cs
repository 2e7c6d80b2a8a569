/*
 * Implements a modal popup that is either a message box, a text prompt or a password prompt. The
 * DialogButtons value picks the set of buttons. Passing a check function turns the edit box into a
 * masked password field. A click maps the button's caption to a DialogResult and sets IsOk or
 * IsCancel. On confirmation, any password check must pass before the popup removes itself, so
 * callers read Result, Text and the flags after it closes.
 */
using System;
using loadpad.Interfaces;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace loadpad.Popup
{
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InputDialog
    {
        /// <summary>
        /// This is set only when a check function exists and a confirming button was pressed.
        /// Otherwise it stays false.
        /// </summary>
        public bool PasswordIsGood;
        public bool IsOk;
        public bool IsCancel;

        private DialogButtons buttons;

        public string Text => EditBox.Text;

        public DialogResult Result;

        private readonly Func<string, bool> _checkPassword;

        /// <summary>
        /// Setting this property rebuilds the button row at once. The constructor relies on that.
        /// </summary>
        public DialogButtons Buttons
        {
            get => buttons;
            set
            {
                buttons = value;
                SetupButtons();
            }
        }
        private void SetupButtons()
        {
            void AddButton(string text, int width)
            {
                var button = new Button { Text = text, MinimumWidthRequest = width, WidthRequest = width };
                button.Clicked += ButtonClicked;
                ButtonsStack.Children.Add(button);
            }

            void AddSpace()
            {
                var space = new Label { Text = "   " };
                ButtonsStack.Children.Add(space);
            }

            // Clearing first stops repeated assignments from stacking duplicate buttons.
            ButtonsStack.Children.Clear();
            switch (buttons)
            {
                case DialogButtons.OK:
                    AddButton("Ok", 80);
                    break;
                case DialogButtons.OKCancel:
                    AddButton("Cancel", 80);
                    AddSpace();
                    AddButton("Ok", 80);
                    break;
                case DialogButtons.YesNoWithAscii:
                    AddButton("Yes", 80);
                    AddSpace();
                    AddButton("Yes with ASCII", 120);
                    AddSpace();
                    AddButton("No", 80);
                    break;
                default:
                    // Any layout not handled above is rejected here.
                    throw new ArgumentOutOfRangeException();
            }
        }

        public InputDialog(DialogButtons type, Func<string, bool> checkPassword, string initialValue = "", string caption = "", string hint = "")
        {
            InitializeComponent();

            // Tapping outside the popup does not dismiss it, so the dialog closes only through one
            // of its buttons.
            CloseWhenBackgroundIsClicked = false;
            Buttons = type;
            _checkPassword = checkPassword;

            var isPasswordRequest = checkPassword != null;
            EditBox.IsPassword = isPasswordRequest;

            EditBox.Text = initialValue;
            // With only Ok there is nothing to type, so the edit box is hidden and the dialog acts
            // as a message box.
            EditBox.IsVisible = Buttons != DialogButtons.OK;

            // An empty caption falls back to the program caption. An empty hint leaves HintLabel
            // as set in XAML.
            CaptionLabel.Text = caption == "" ? Consts.ProgramCaption : caption;
            if (hint != "")
                HintLabel.Text = hint;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Removes any gesture recognizers on Content each time the popup appears.
            Content.GestureRecognizers.Clear();
        }

        private async void ButtonClicked(object sender, EventArgs e)
        {
            // The result comes from the caption text, so captions in SetupButtons must match these
            // keys after trimming and upper-casing. For example, "Yes with ASCII" becomes "YES
            // WITH ASCII".
            Result = ((Button)sender).Text.Trim().ToUpperInvariant() switch
            {
                "YES" => DialogResult.Yes,
                "YES WITH ASCII" => DialogResult.YesWithAscii,
                "NO" => DialogResult.No,
                "OK" => DialogResult.Ok,
                "CANCEL" => DialogResult.Cancel,
                _ => throw new ArgumentOutOfRangeException()
            };
            IsOk = Result == DialogResult.Yes || Result == DialogResult.YesWithAscii || Result == DialogResult.Ok;
            IsCancel = Result == DialogResult.Cancel || Result == DialogResult.No;

            // If the password is wrong, an alert is shown and the method returns without closing,
            // so the user can retry. Cancel and No skip the check.
            if (IsOk && _checkPassword != null)
            {
                PasswordIsGood = _checkPassword.Invoke(EditBox.Text);
                if (!PasswordIsGood)
                {
                    await DisplayAlert(Consts.ProgramCaption, "Password is wrong.", "Ok");
                    return;
                }
            }
            await Navigation.RemovePopupPageAsync(this);
        }

        private void EditBoxOnFocused(object sender, FocusEventArgs e)
        {
            // The keyboard is requested only while the edit box actually holds focus.
            if (!EditBox.IsFocused) return;
            ShowKeyboard();
        }

        private static void ShowKeyboard()
        {
            DependencyService.Get<IShowKeyboard>().ShowKeyboard();
        }
    }
}
