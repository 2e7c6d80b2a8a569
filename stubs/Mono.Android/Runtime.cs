// Stand-in for Mono.Android's Android.Runtime helpers and the namespaces the app names only in using lines.
using System;

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public static class Extensions
    {
        public static T JavaCast<T>(this Java.Lang.Object o) where T : class => (T)(object)o;
    }
}

namespace AndroidX.Browser.CustomTabs
{
    internal class Marker
    {
    }
}

namespace Android.Support.CustomTabs.Chromium.SharedUtilities
{
    internal class Marker
    {
    }
}
