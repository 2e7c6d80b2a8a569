/*
 * Shows a time on a label and opens an InputTimeDialog when tapped, but only if MaxTime is
 * nonzero. RealTime reads and writes either the displayed time or a hidden one, chosen by
 * UseOtherTime. A tap raises TimeChanging and edits RealTime. When UseCut is set, a second dialog
 * follows for CutTime, and its result is reported only through CutTimeChanged. Text accepts only
 * strings that parse as a TimeSpan and copies the parsed value into RealTime.
 */
using loadpad.Helpers;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Globalization;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace loadpad.Components
{
    public class TimeEditLabel : Label
    {
        private TimeSpan time;
        private TimeSpan hiddenTime;

        public TapGestureRecognizer gesture;
        public bool UseOtherTime { get; set; } = false;

        public TimeSpan RealTime
        {
            get => UseOtherTime ? hiddenTime : time;
            set
            {
                if (UseOtherTime)
                    hiddenTime = value;
                else
                    time = value;
            }
        }

        public bool UseCut = false;
        public TimeSpan CutTime = TimeSpan.Zero;

        public event EventHandler<TimeChangingEventArgs> TimeChanging;
        public event EventHandler<TimeChangedEventArgs> TimeChanged;
        public event EventHandler<TimeChangedEventArgs> CutTimeChanged;

        public TimeSpan MaxTime { get; set; }

        public new string Text
        {
            get => (string)GetValue(TextProperty);
            set
            {
                if (Text == value)
                    return;
                // Text that does not parse is ignored. "00:01:30.500" stores 1 min 30.5 s.
                if (!TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out TimeSpan newTimeSpan))
                    return;
                RealTime = newTimeSpan;
                SetValue(TextProperty, value);
            }
        }
        
        public TimeEditLabel()
        {
            FontSize = 14;
            FontAttributes = FontAttributes.Bold;
            TextColor = Color.Black;
            
            TapGestureRecognizer timeTap = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1
            };

            timeTap.Tapped += async (s, e) =>
            {
                // A zero MaxTime turns tapping into a no-op.
                if (MaxTime == TimeSpan.Zero)
                    return;
                TimeSpan oldTime = RealTime;
                TimeChanging?.Invoke(this, new TimeChangingEventArgs(ref oldTime));
                // RealTime is read again after the event, so a handler that changes it alters the
                // dialog's starting value.
                await ShowTimeLabel(RealTime);
                if (UseCut)
                {
                    // This dialog opens whatever the first one returned, even after a cancel.
                    await ShowTimeLabel(CutTime, true);
                }
            };

            GestureRecognizers.Add(timeTap);
        }

        public async Task<bool> ShowTimeLabel(TimeSpan oldTime, bool cut = false)
        {
            // In the non-cut case the dialog starts from RealTime. The argument serves only in the
            // unchanged check below.
            var page = new InputTimeDialog(cut ? oldTime : RealTime, MaxTime);

            if (cut)
                page.ChangeCaptionSecondTime();

            await Navigation.PushPopupAsync(page, false);

            // This completes once the dialog removes itself from navigation.
            await page.PopupClosedTask;
            if (!page.IsOk)
                return false;
            // An unchanged main time returns false with no event. An OK in the cut dialog always
            // raises CutTimeChanged.
            if (oldTime == page.TimeValue && !cut)
                return false;
            if (cut)
            {
                CutTimeChanged?.Invoke(this, new TimeChangedEventArgs(page.TimeValue));
            }
            else
            {
                RealTime = page.TimeValue;
                if (!UseOtherTime)
                    Text = $"{RealTime:hh\\:mm\\:ss\\.fff}";

                TimeChanged?.Invoke(this, new TimeChangedEventArgs(RealTime));
            }
            // True means a change event was raised.
            return true;
        }
    }
}
