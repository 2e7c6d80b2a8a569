// Made by Resources/make-resource.sh from the resources with aapt; do not edit.
namespace loadpad.Droid
{
    public partial class Resource
    {
        public static class Drawable
        {
            public const int battery = 0x7f020000;
            public const int battery_low = 0x7f020001;
            public const int @checked = 0x7f020002;
            public const int connected = 0x7f020003;
            public const int delete_current = 0x7f020004;
            public const int delete_daily = 0x7f020005;
            public const int foot_l = 0x7f020006;
            public const int foot_r = 0x7f020007;
            public const int not_connected = 0x7f020008;
            public const int noti = 0x7f020009;
            public const int rssi_bad = 0x7f02000a;
            public const int rssi_good = 0x7f02000b;
            public const int @unchecked = 0x7f02000c;
            public const int upload_google_drive = 0x7f02000d;
            public const int upload_icloud = 0x7f02000e;
            public const int upload_owncloud = 0x7f02000f;
            public const int upload_server = 0x7f020010;
        }
        public static class Raw
        {
            public const int above = 0x7f030000;
            public const int alert = 0x7f030001;
            public const int below = 0x7f030002;
            public const int devConnect = 0x7f030003;
            public const int devDisconnect = 0x7f030004;
            public const int dropped = 0x7f030005;
            public const int failConnect = 0x7f030006;
            public const int ok = 0x7f030007;
        }
        public static class String
        {
            public const int notification = 0x7f040000;
        }
    }
}
