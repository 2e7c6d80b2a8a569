/*
 * Small helpers: time of day as seconds, bytes as a hex dump, and page orientation from its size.
 */
namespace loadpad.Helpers
{
    using System;
    using Xamarin.Forms;

    public static class DateTimeExtensions
    {
        /// <summary>
        /// Возвращает кол-во секунд в формате float
        /// </summary>
        public static Single ToFloat(this DateTime a)
        {
            // The date part is dropped. For example, 01:02:03.500 gives 3600 + 120 + 3 + 0.5 =
            // 3723.5. Single precision keeps about seven significant digits.
            return a.Hour * 3600 + a.Minute * 60 + a.Second + a.Millisecond / 1000.0f;
        }
    }
    public static class ByteArrayExtensions
    {
        public static string AsString(this byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                // Null or empty input returns this message rather than an empty string.
                return ("bytes.AsString() - No data");
            }
            string res = "";
            for (int i = 0; i < bytes.Length; i++)
            {
                // Each byte becomes two uppercase hex digits plus a space, so {0x0A, 0xFF} gives
                // "0A FF " with a trailing space.
                res += String.Format("{0:X2} ", bytes[i]);
            }
            return res;
        }

    }
    public static class PageExtensions
    {
        public static bool IsPortrait(this Page page)
        {
            // Equal width and height count as landscape.
            return page.Width < page.Height;
        }
        public static bool IsLandscape(this Page page)
        {
            return !page.IsPortrait();
        }

    }
}
