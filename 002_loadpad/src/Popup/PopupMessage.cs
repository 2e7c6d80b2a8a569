/*
 * Shows a popup page with a message in lbText and a row of buttons built in code inside the grid
 * stkButtons. A caller picks one Set method, which sets the message and adds Ok, Yes/No or
 * Yes/No/Cancel buttons. The caller may then call a delegate setter, which appends more text and
 * stores the action for one button. Every button handler marks the popup as answered, removes the
 * page from the popup stack when that stack is not empty, then runs its stored action if one was
 * set.
 */
using System;
using System.Runtime.CompilerServices;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using loadpad.Services;

namespace loadpad.Popup
{
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class PopupMessage : PopupPage
    {
        /// <summary>
        /// Becomes true on the first click of any button, and OnBackButtonPressed reads it to
        /// choose its result.
        /// </summary>
        private bool IsButtonClicked = false;
        /// <summary>
        /// These actions run after the matching button is clicked. Each stays null until a setter
        /// assigns it, and the handlers skip null ones.
        /// </summary>
        private Action OkClickDelegate;
        private Action YesClickDelegate;
        private Action NoClickDelegate;
        private Action CancelClickDelegate;

        public PopupMessage()
        {
            InitializeComponent();
            IsButtonClicked = false;
            // Removing any children the XAML declared keeps the child count at zero, since
            // AddButton uses that count as the column for the next button.
            stkButtons.Children.Clear();
        }

        public void SetOk(string text)
        {
            Text = text;
            AddOkButton();
        }

        /// <summary>
        /// Uses += so the text is appended to the message an earlier Set call put in the label. It
        /// adds no button, so call it after a Set method that added Ok.
        /// </summary>
        public void SetOkDelegate(string text, Action AndAction)
        {
            Text += text;
            OkClickDelegate = AndAction;
        }

        public void SetYesNo(string text)
        {
            Text = text;
            AddYesButton();
            AddNoButton();

        }

        /// <summary>
        /// Only the Yes button gets the action. No just closes the popup unless SetNoDelegate is
        /// also called.
        /// </summary>
        public void SetYesNoAction(string text, Action clickAction)
        {
            Text = text;
            YesClickDelegate = clickAction;
            AddYesButton();
            AddNoButton();
        }

        public void SetYesDelegate(string text, Action AndAction)
        {
            Text += text;
            YesClickDelegate = AndAction;
        }

        public void SetNoDelegate(string text, Action AndAction)
        {
            Text += text;
            NoClickDelegate = AndAction;
        }

        public void SetYesNoCancel(string text)
        {
            Text = text;
            AddYesButton();
            AddNoButton();
            AddCancelButton();
        }

        public void SetYesNoCancelAction(string text, Action clickAction)
        {
            Text = text;
            YesClickDelegate = clickAction;
            AddYesButton();
            AddNoButton();
            AddCancelButton();
        }

        /// <summary>
        /// The column is the number of buttons already added, so buttons fill the columns left to
        /// right. After SetYesNoCancel, Yes is in column 0, No in column 1 and Cancel in column 2.
        /// </summary>
        private void AddButton(string name, Color backgroundColor, string title, EventHandler handler)
        {
            var button = new Button
            {
                Text = title,
                Margin = new Thickness(5, 5, 5, 5),
                BackgroundColor = backgroundColor,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
            };
            button.StyleId = name;
            button.CornerRadius = 100;
            button.Clicked += handler;
            Xamarin.Forms.Grid.SetColumn(button, stkButtons.Children.Count);
            stkButtons.Children.Add(button, stkButtons.Children.Count, 0);
        }

        private void AddOkButton()
        {
            // The black passed here is replaced by the StyleColor dynamic resource set below.
            // Those setters target Children[0], the first button in the grid.
            AddButton("Ok", Color.Black, Resource.localization.btn_ok, OnBtnOkClicked);
            stkButtons.Children[0].SetDynamicResource(ContentView.BackgroundColorProperty, "StyleColor");
            stkButtons.Children[0].SetDynamicResource(Button.BorderColorProperty, "StyleColor");
            stkButtons.Children[0].SetDynamicResource(Button.TextColorProperty, "PrimaryTextStyle");
        }

        private void AddYesButton()
        {
            AddButton("Yes", Color.Black, Resource.localization.btn_yes, OnBtnYesClicked);
            stkButtons.Children[0].SetDynamicResource(ContentView.BackgroundColorProperty, "StyleColor");
            stkButtons.Children[0].SetDynamicResource(Button.BorderColorProperty, "StyleColor");
            stkButtons.Children[0].SetDynamicResource(Button.TextColorProperty, "PrimaryTextStyle");

        }

        private void AddNoButton()
        {
            AddButton("No", Color.Black, Resource.localization.btn_no, OnBtnNoClicked);
            stkButtons.Children[0].SetDynamicResource(ContentView.BackgroundColorProperty, "StyleColor");
            stkButtons.Children[0].SetDynamicResource(Button.BorderColorProperty, "StyleColor");
            stkButtons.Children[0].SetDynamicResource(Button.TextColorProperty, "PrimaryTextStyle");
        }

        private void AddCancelButton()
        {
            AddButton("Cancel", Color.Black, Resource.localization.btn_cancel, OnBtnCancelClicked);
            stkButtons.Children[0].SetDynamicResource(ContentView.BackgroundColorProperty, "StyleColor");
            stkButtons.Children[0].SetDynamicResource(Button.BorderColorProperty, "StyleColor");
            stkButtons.Children[0].SetDynamicResource(Button.TextColorProperty, "PrimaryTextStyle");
        }

        string popupText;
        /// <summary>
        /// The setter writes both the backing field and the label, so the += in the delegate
        /// setters reads the current message and shows the joined text.
        /// </summary>
        public string Text
        {
            get { return popupText; }
            set { popupText = value; lbText.Text = value; }
        }

        //---------------------------------------------------------------------------
        private void OnBtnOkClicked(object sender, EventArgs e)
        {
            IsButtonClicked = true;

            // RemovePageAsync is not awaited, so the action below starts without waiting for the
            // popup to close.
            if (PopupNavigation.Instance.PopupStack.Count > 0)
                PopupNavigation.Instance.RemovePageAsync(this);
            if (OkClickDelegate != null)
                OkClickDelegate();
        }

        private void OnBtnYesClicked(object sender, EventArgs e)
        {
            IsButtonClicked = true;

            if (PopupNavigation.Instance.PopupStack.Count > 0)
                PopupNavigation.Instance.RemovePageAsync(this);
            if (YesClickDelegate != null)
                YesClickDelegate();
        }

        private void OnBtnNoClicked(object sender, EventArgs e)
        {
            IsButtonClicked = true;

            if (PopupNavigation.Instance.PopupStack.Count > 0)
                PopupNavigation.Instance.RemovePageAsync(this);

            if (NoClickDelegate != null)
                NoClickDelegate();
        }

        private void OnBtnCancelClicked(object sender, EventArgs e)
        {
            IsButtonClicked = true;

            if (PopupNavigation.Instance.PopupStack.Count > 0)
                PopupNavigation.Instance.RemovePageAsync(this);
            if (CancelClickDelegate != null)
                CancelClickDelegate();
        }

        /// <summary>
        /// Before any button has been clicked, this returns false without calling the base method.
        /// Once a button has been clicked, it falls back to the base handling.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (!IsButtonClicked)
            {
                return false;
            }
            return base.OnBackButtonPressed();
        }

    }
}
