using System.Collections.ObjectModel;
using CommonLib.Classes;
using loadpad.Interfaces;

namespace loadpad
{
    /// <summary>
    /// What the platform's main activity does for the app: messages, sounds, the measurement
    /// service, sign-in and device facts.
    /// </summary>
    public interface IMainActivity
    {
        double VideoPosition { get; set; }

        void MakeLongToast(string message);

        void MakeShortToast(string message);

        void ShowSaveErrorToast();

        void PlaySound(FeedbackSoundType soundType);

        void MakeVibration(int duration);

        void WriteDeviceDebugLog(string message);

        long DevMemInfo();

        float GetDisplayScale();

        bool CanRunBackgroundTask();

        void EnableGps();

        void AssetsFile();

        void InitBluetoothData(ObservableCollection<IBleDevice> devices);

        void StartMeasurement();

        void StopMeasurement();

        void ForcePosition();

        /// <summary>
        /// Starts the Google sign-in unless an account is already known.
        /// </summary>
        void Autentication(Xamarin.Auth.OAuth2Authenticator authenticator = null);
    }
}
