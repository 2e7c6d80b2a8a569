/*
 * Holds shared Android identifiers: a notification id, a key string, and intent action names for
 * starting and stopping a service and opening the main activity.
 */
using loadpad.Droid;

namespace loadpad.Droid
{
    public static class AndroidConstants
    {
        public const int ServiceRunningNotificationId = 10000;
        public const string ServiceStartedKey = "has_service_been_started";

        public const string ActionStartService = "SimpleBT.action.START_SERVICE";
        public const string ActionStopService = "SimpleBT.action.STOP_SERVICE";
        public const string ActionMainActivity = "SimpleBT.action.MAIN_ACTIVITY";
    }
}
