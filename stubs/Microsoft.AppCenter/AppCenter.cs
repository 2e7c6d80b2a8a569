// Stand-in for Microsoft.AppCenter, .Analytics and .Crashes (not served): writes to standard error, sends nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        /// <summary>
        /// appSecret is ignored here, while App Center itself needs it to identify the app before
        /// any service starts.
        /// </summary>
        public static void Start(string appSecret, params Type[] services)
        {
            Console.Error.WriteLine("AppCenter: started with " + string.Join(", ", services.Select(s => s.Name)) + " (nothing is sent)");
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            var details = properties == null ? "" : " " + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value));
            Console.Error.WriteLine("AppCenter: error " + exception.GetType().Name + ": " + exception.Message + details);
        }
    }
}
