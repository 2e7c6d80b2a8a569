/*
 * Base for view models that raise property-change notifications and refresh a command's enabled
 * state on the UI thread.
 */
using Xamarin.Forms;

using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows.Input;

namespace loadpad.Classes
{
    public class BaseModelClass : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Casts to Command, so other ICommand implementations throw; the refresh is queued rather
        /// than immediate.
        /// </summary>
        public static void Run(ICommand command)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                ((Command)command).ChangeCanExecute();
            });
        }
    }
}
