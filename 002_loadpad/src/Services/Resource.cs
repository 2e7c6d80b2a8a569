namespace loadpad.Services
{
    /// <summary>
    /// The app's localized strings, in English; PopupMessage takes its button titles from them.
    /// </summary>
    public static class Resource
    {
        public static class localization
        {
            public const string btn_ok = "Ok";
            public const string btn_yes = "Yes";
            public const string btn_no = "No";
            public const string btn_cancel = "Cancel";
        }
    }
}
