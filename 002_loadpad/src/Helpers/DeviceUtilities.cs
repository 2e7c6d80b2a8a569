/*
 * Sends the shared library's debug-log calls to the app-wide logger, always passing false as the
 * extra flag.
 */
namespace loadpad.Helpers
{
    using System;
    using CommonLib.Classes;
    using CommonLib.Interfaces;

    class DeviceUtilities : LibUtilities
    {
        public override void WriteDebugLog(string message)
        {
            App.Logger.WriteDebugLog(message, false);
        }
        public override void WriteDebugLog(string message, Exception e)
        {
            App.Logger.WriteDebugLog(message, e, false);
        }

    }
}
