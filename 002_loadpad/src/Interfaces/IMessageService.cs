/*
 * Shows an alert, or a dialog whose answer comes back as a bool.
 */
using System.Threading.Tasks;

namespace loadpad.Interfaces
{
    public interface IMessageService
    {
        void ShowAlertAsync(string message);

        Task<bool> ShowDialogAsync(string message);
    }
}
