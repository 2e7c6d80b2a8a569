/*
 * Provides an integer spin control made of a text box with increment and decrement buttons. Type
 * fixes the range, the step and the zero-padded display format. The Value setter wraps numbers
 * outside the range and rewrites the text with its TextChanged handler detached. Typed text that
 * parses is applied at once. On losing focus, text that does not parse is replaced by the value
 * captured when focus was gained.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace loadpad.Components
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SpinEdit
    {
        private int oldValue;
        private int val;
        public int Value
        {
            get => val;
            set
            {
                // Stepping below Min lands on the last step position. For Millisec, 0 - 5 = -5
                // becomes 999 + 1 - 5 = 995, and for Hour, -1 becomes 23.
                if (value < Min) value = Max + 1 - Step;
                // Anything above Max restarts at Min. Hour 23 + 1 gives 0, and typing 150 into a
                // minutes field also gives 0.
                if (value > Max) value = Min;
                val = value;
                // Detaching keeps this text write from re-entering the Value setter through
                // EditBoxTextChanged.
                EditBox.TextChanged -= EditBoxTextChanged;
                // Zero is shown as the format string itself, "00" or "000".
                if (val == 0)
                    EditBox.Text = format;
                else
                    EditBox.Text = val.ToString(format);
                EditBox.TextChanged += EditBoxTextChanged;
            }
        }

        public int Min { get; set; }
        public int Max { get; set; }
        public int Step { get; set; }

        private SpinEditType type;
        public SpinEditType Type
        {
            get => type;
            set
            {
                // Reassigning the same type skips recomputing the range.
                if (type == value)
                    return;
                type = value;
                SetParameters();
            }
        }

        /// <summary>
        /// Min, Step and format are reset before each case, so only Millisec changes step and
        /// width. An unknown enum value throws.
        /// </summary>
        private void SetParameters()
        {
            Min = 0;
            Step = 1;
            format = "00";
            switch (Type)
            {
                case SpinEditType.Hour:
                    Max = 23;
                    break;
                case SpinEditType.MinSec:
                    Max = 59;
                    break;
                case SpinEditType.Millisec:
                    Max = 999;
                    format = "000";
                    Step = 5;
                    break;
                case SpinEditType.Custom:
                    Max = 99;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private string incButtonText;
        private string decButtonText;
        private string format;

        public string IncButtonText
        {
            get => incButtonText;
            set
            {
                incButtonText = value;
                // Raises a change notification for this property so bound views refresh.
                OnPropertyChanged(nameof(IncButtonText));
            }
        }
        public string DecButtonText
        {
            get => decButtonText;
            set
            {
                decButtonText = value;
                OnPropertyChanged(nameof(DecButtonText));
            }
        }

        public SpinEdit()
        {
            InitializeComponent();
            // Starts with the Custom range 0 to 99 before setting the initial text.
            Type = SpinEditType.Custom;
            EditBox.Text = "0";
            IncButtonText = "+";
        }

        private void IncButtonClicked(object sender, EventArgs e)
        {
            Value += Step;
        }

        private void DecButtonClicked(object sender, EventArgs e)
        {
            Value -= Step;
        }

        private void EditBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            // Text that does not parse, such as empty or "-", leaves Value untouched while typing
            // continues.
            if (int.TryParse(EditBox.Text, out int v))
            {
                Value = v;
            }            
        }

        private void EditBoxUnfocused(object sender, FocusEventArgs e)
        {
            ValidateInput();
        }

        private void ValidateInput()
        {
            if (int.TryParse(EditBox.Text, out int v))
            {
                Value = v;
            }
            else
            {
                // The restored text is unpadded, for example "7" rather than "07".
                EditBox.Text = oldValue.ToString();
            }
        }

        private void EditBoxFocused(object sender, FocusEventArgs e)
        {
            // This snapshot is the fallback that ValidateInput uses.
            oldValue = Value;
        }

        private void EditBoxCompleted(object sender, EventArgs e)
        {
        }
    }

}
