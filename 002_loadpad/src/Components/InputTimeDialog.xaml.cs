/*
 * Shows a popup dialog that edits a TimeSpan through four numeric editors for hours, minutes,
 * seconds and milliseconds. Setting TimeValue pushes its parts into the editors. Pressing OK
 * rebuilds the time from them, and a button press closes the popup. Callers read IsOk and
 * TimeValue once the popup has closed. The caption can be switched for a second-time prompt and
 * returns to its default when the dialog disappears.
 */
using System;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace loadpad.Components
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InputTimeDialog
    {
        /// <summary>
        /// Set only by ButtonClicked, so both stay false when the popup closes without a button
        /// press.
        /// </summary>
        public bool IsOk, IsCancel;

        private TimeSpan time;
        public TimeSpan TimeValue
        {
            get => time;
            set
            {
                time = value;
                SetTimeParts();
            }
        }

        public TimeSpan MaxTime { get; set; }

        public InputTimeDialog(TimeSpan timeValue, TimeSpan maxTime)
        {
            InitializeComponent();
            TimeValue = timeValue;
            MaxTime = maxTime;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The dialog can then be dismissed only through its buttons, not by tapping outside
            // it.
            CloseWhenBackgroundIsClicked = false;
            Content.GestureRecognizers.Clear();
        }

        private void SetTimeParts()
        {
            HoursEdit.Value = time.Hours;
            MinutesEdit.Value = time.Minutes;
            SecondsEdit.Value = time.Seconds;
            MillisecondsEdit.Value = time.Milliseconds;
        }

        private async void ButtonClicked(object sender, EventArgs e)
        {
            IsOk = sender == OkButton;
            IsCancel = sender == CancelButton;

            if (IsOk)
            {
                TimeSpan oldValue = time;
                // Days are always zero here, so the result is built only from the four editor
                // values.
                time = new TimeSpan(0, HoursEdit.Value, MinutesEdit.Value, SecondsEdit.Value, MillisecondsEdit.Value);
                // A zero MaxTime means no limit. With MaxTime 01:00:00 and an entry of 01:30:00,
                // the previous time is kept, but IsOk still reads true.
                if (MaxTime != TimeSpan.Zero && time > MaxTime)
                    time = oldValue;
            }

            await Navigation.RemovePopupPageAsync(this);
        }

        public void ChangeCaptionSecondTime() => Caption.Text = "Enter time (second)";
        protected override void OnDisappearing() 
        {
            // Undoes ChangeCaptionSecondTime.
            Caption.Text = "Enter time";
            base.OnDisappearing();
        }
    }
}
