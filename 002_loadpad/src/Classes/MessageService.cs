/*
 * Implements IMessageService with popups. ShowAlertAsync queues a one-button alert on the main
 * thread and returns without waiting for it; ShowDialogAsync awaits the Ok/Cancel dialog and
 * returns its result.
 */
namespace loadpad.Classes
{
    using Interfaces;
    using Popup;
    using System.Threading.Tasks;
    using Xamarin.Forms;

    public class MessageService : IMessageService
    {
        public void ShowAlertAsync(string message)
        {
            Device.BeginInvokeOnMainThread(async () =>
            { 
                await Application.Current.MainPage.DisplayAlert(Consts.ProgramCaption, message, "Ok");
            });
        }

        public async Task<bool> ShowDialogAsync(string message)
        {
            return await TwoButtonsDialog.Show(message, "", "Ok", "Cancel");
        }
    }
}
