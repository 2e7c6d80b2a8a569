// Stand-in for Syncfusion.Licensing: keeps the key it is given and accepts none.
using System;

namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        private static string licenseKey;
        private static bool warned;

        public static void RegisterLicense(string key)
        {
            licenseKey = key;
            if (warned)
            {
                return;
            }
            warned = true;
            Console.Error.WriteLine("Syncfusion license: the key is not accepted; the controls run unlicensed.");
        }
    }
}
