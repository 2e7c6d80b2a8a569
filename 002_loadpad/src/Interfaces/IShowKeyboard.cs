/*
 * Service with a single ShowKeyboard call for showing the keyboard.
 */
namespace loadpad.Interfaces
{
    public interface IShowKeyboard
    {
        void ShowKeyboard();
    }
}
