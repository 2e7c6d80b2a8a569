/*
 * Main page members other code needs: the measurement flag, the StartButtonDoppel button, time
 * label formatting, the last calculation type and saving stored devices.
 */
using System;
using CommonLib.Classes.Mathematics;
using Xamarin.Forms;

namespace loadpad.Interfaces
{
    public interface IMainPage
    {
        bool IsMeasurementStarted { get; set; }
        Button StartButtonDoppel { get; set; }

        void UpdateTimeCaption(Label label, TimeSpan timeValue);

        CalculationType LastOperation { get; set; }

        void SaveStoredDevices();
    }
}
