/*
 * Static helpers for a Xamarin.Forms app, plus several XAML value converters. The helpers decode
 * device byte arrays into text and colours, convert weights through kilograms, and build date
 * strings from the measurement start time read from MainPageSecondTry. They also resolve file
 * paths inside the work folder returned by the IFileWorker dependency service, drive an
 * SfBusyIndicator, and report exceptions to App Center Crashes. On the busy indicator,
 * ShowProgress has to come first, because UpdateProgress does nothing until IsBusy is set. The
 * number parsers and converters accept either comma or dot as the decimal separator and map both
 * to the culture's separator before parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommonLib.Classes;
using CommonLib.Classes.Mathematics;
using Microsoft.AppCenter.Crashes;
using Syncfusion.SfBusyIndicator.XForms;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace loadpad.Helpers
{
    public static class Utilities
    {
        public static int PixelWidth { get; set; }
        public static int PixelHeight { get; set; }
        public static float DisplayDensity { get; set; }

        /// <summary>
        /// Null or empty input gives "". Otherwise the bytes are decoded with the Windows-1252 code
        /// page. If that code page cannot be obtained on the platform, GetEncoding throws and UTF-8
        /// is used instead.
        /// </summary>
        public static string ByteArrayToString(byte[] array)
        {
            if (array == null)
                return "";


            byte[] sourceArray = (byte[]) array.Clone();
            if (sourceArray != null && sourceArray.Length == 0)
                return "";

            try
            {
                return Encoding.GetEncoding("Windows-1252").GetString(sourceArray, 0, sourceArray.Length);
            }
            catch
            {
                return Encoding.UTF8.GetString(sourceArray, 0, sourceArray.Length);
            }
        }

        /// <summary>
        /// Expects the bytes to spell six hex digits as RRGGBB text. Each pair is parsed in base
        /// 16, and an unparseable pair becomes 0, so "FF80zz" gives 255, 128, 0. The decoded text
        /// needs at least six characters, and anything after the sixth is ignored.
        /// </summary>
        public static Color ByteArrayToColor(byte[] array)
        {
            if (array == null)
                return Color.Default;

            byte[] sourceArray = (byte[]) array.Clone();
            if (sourceArray != null && sourceArray.Length == 0)
                return Color.Default;

            string str = ByteArrayToString(sourceArray);
            ushort[] numArray = new ushort[3];
            for (byte index = 0; index < 3; ++index)
            {
                string hex = str.Substring(index * 2, 2);
                try
                {
                    numArray[index] = Convert.ToUInt16(hex, 16);
                }
                catch
                {
                    numArray[index] = 0;
                }
            }

            // The ushort values bind to the int overload, which reads each component on a 0–255
            // scale.
            return Color.FromRgb(numArray[0], numArray[1], numArray[2]);
        }

        /// <summary>
        /// Color components are doubles from 0 to 1, scaled to 0–255 and truncated, so 0.5 becomes
        /// 127. The result is #AARRGGBB. With withAlpha false the alpha pair is "00", so red gives
        /// "#00FF0000" instead of "#FFFF0000".
        /// </summary>
        public static string GetHexColor(this Color color, bool withAlpha = true)
        {
            int red = (int) (color.R * 255);
            int green = (int) (color.G * 255);
            int blue = (int) (color.B * 255);
            var alpha = withAlpha ? (int) (color.A * 255) : 0;
            return $"#{alpha:X2}{red:X2}{green:X2}{blue:X2}";
        }

        public static float ConvertWeight(float value, WeightUnits unitsFrom, WeightUnits unitsTo)
        {
            float unitsFromCoeff;
            switch (unitsFrom)
            {
                case WeightUnits.N:
                    unitsFromCoeff = 9.81f;
                    break;
                case WeightUnits.lbs:
                    unitsFromCoeff = 2.2046f;
                    break;
                // Any unit other than N and lbs gets coefficient 1, which means it is treated as
                // kilograms.
                default:
                    unitsFromCoeff = 1.0f;
                    break;
            }

            // Every unit is first brought to kilograms; coefficients are "units per kilogram", so
            // dividing by the source coefficient normalises and multiplying by the target one
            // converts. Example: 22.046 lb / 2.2046 = 10 kg, then * 9.81 = 98.1 N.
            float calcKilo = value / unitsFromCoeff;

            float unitsToCoeff;
            switch (unitsTo)
            {
                case WeightUnits.N:
                    unitsToCoeff = 9.81f;
                    break;
                case WeightUnits.lbs:
                    unitsToCoeff = 2.2046f;
                    break;
                default:
                    unitsToCoeff = 1.0f;
                    break;
            }

            // The result is rounded to three decimals.
            return (float) Math.Round(calcKilo * unitsToCoeff, 3);
        }

        public static string DateForFileName()
        {
            // A start time before 2017, including the default DateTime of year 1, counts as unset,
            // and the current time is used instead.
            var dt = MainPageSecondTry.StartMeasureTime.Year >= 2017 ? MainPageSecondTry.StartMeasureTime : DateTime.Now;
            return DateForFileName(dt);
        }

        public static string DateForFileHeader()
        {
            var dt = MainPageSecondTry.StartMeasureTime.Year >= 2017 ? MainPageSecondTry.StartMeasureTime : DateTime.Now;
            return DateForFileHeader(dt);
        }

        public static string DateForFileName(DateTime dateTime)
        {

            // A four-digit year keeps its last two characters. The result follows the pattern
            // yy-MM-dd HH-mm-ss-fff, which uses hyphens only so it can form part of a file name.
            var year = dateTime.Year.ToString().Substring(2, dateTime.Year.ToString().Length - 2);

            return string.Format("{0:00}-{1:00}-{2:00} {3:00}-{4:00}-{5:00}-{6:000}",
                year, dateTime.Month, dateTime.Day,
                dateTime.Hour, dateTime.Minute, dateTime.Second, dateTime.Millisecond);
        }

        public static string DateForFileHeader(DateTime dateTime)
        {
            var year = dateTime.Year.ToString().Substring(2, dateTime.Year.ToString().Length - 2);
            // Same time part as the file name, but the date is day.month.yy with dots.
            return string.Format("{0:00}.{1:00}.{2:00} {3:00}-{4:00}-{5:00}-{6:000}",
                dateTime.Day, dateTime.Month, year,
                dateTime.Hour, dateTime.Minute, dateTime.Second, dateTime.Millisecond);
        }

        /// <summary>
        /// Treats the double as an OLE Automation date: the whole part counts days from the OA base
        /// day and the fraction is the time of day.
        /// </summary>
        public static DateTime FromOADate(this double date) => new DateTime(DoubleDateToTicks(date), DateTimeKind.Unspecified);
        
        internal static long DoubleDateToTicks(double value)
        {
            // Day counts outside this window fall outside DateTime's range and are rejected before
            // any arithmetic.
            if (value >= 2958466 || value <= -657435)
                throw new ArgumentException("Not a valid value");

            // Days are converted to milliseconds and rounded half away from zero.
            var millis = (long) (value * 86400000 + (value >= 0 ? 0.5 : -0.5));

            // For negative dates the fraction still means time after midnight. Subtracting twice
            // the remainder flips it. For example, -1.25 gives -108000000 ms, the remainder is
            // -21600000, and the result is -64800000, i.e. -0.75 days: one day back plus six
            // hours.
            if (millis < 0)
                millis -= millis % 86400000 * 2;

            // Shifts from the OA base day to DateTime's zero point, in milliseconds.
            millis += 59926435200000L;

            // The upper bound is the millisecond span of DateTime's whole range.
            if (millis < 0 || millis >= 315537897600000)
                throw new ArgumentException("Not a valid value");

            // There are 10,000 ticks per millisecond.
            return millis * 10000;
        }

        /// <summary>
        /// When condition is false, only prefix plus suffix is shown. A value equal to
        /// LibConsts.MyInfinity shows as " - ". Otherwise the value is formatted with "F" plus the
        /// precision in the current culture, so 3.14159, precision 2 and prefix "x=" give "x=3.14".
        /// </summary>
        public static void SetText(this Label label, double value, int precision = 0, bool condition = true, string prefix = "", string suffix = "")
        {
            if (label == null)
                return;

            string str = "";

            if (condition)
                str = MathHelper.IsEqual(value, LibConsts.MyInfinity) ? " - "
                    : string.Format("{0:F" + precision + "}", value);

            str = prefix + str + suffix;

            // Assigns only on change, so an unchanged text does not raise another property update.
            if (label.Text != str)
                label.Text = str;
        }

        public static string FormatTime(TimeSpan value)
        {
            // "hh" is the hours component, so whole days of the TimeSpan do not appear.
            return string.Format("{0:hh\\:mm\\:ss\\:fff}", value);
        }

        /// <summary>
        /// Keeps digits and only the first comma or dot, which becomes the current culture's
        /// separator; every other character is dropped. In a comma culture "-1.234,5" becomes
        /// "1,2345", losing both the sign and the second separator.
        /// </summary>
        public static string MakeNumericString(string source)
        {
            char separatorChar = Convert.ToChar(Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            string s = "";

            var hasSeparator = false;

            for (int i = 0; i < source.Length; i++)
            {
                var c = source[i];

                if (Char.IsDigit(c))
                    s += c;
                else if (c == ',' || c == '.')
                {
                    if (!hasSeparator)
                    {
                        s += separatorChar;
                        hasSeparator = true;
                    }
                }
            }

            return s;
        }

        public static Color GetDefaultColorFor(LeftRightEnum leftRight)
        {
            switch (leftRight)
            {
                case LeftRightEnum.Left:
                    return Color.Red;

                case LeftRightEnum.Right:
                    return Color.Blue;

                default:
                    return Color.Black;
            }
        }

        /// <summary>
        /// Length 8 drops the leading alpha pair. Length 9 drops "#" together with the alpha, so
        /// "#FFFF0000" becomes "FF0000". Any other length is returned unchanged.
        /// </summary>
        public static string RemoveAlphaChannel(this string color)
        {
            switch (color.Length)
            {
                case 8: //aarrggbb
                    return color.Remove(0, 2);
                case 9: //#aarrggbb
                    return color.Remove(0, 3);
                default: // 6 //rrggbb
                    return color;
            }
        }

        /// <summary>
        /// Returns null for null or empty names. The work folder is prepended unless the name
        /// already contains it, ignoring case.
        /// </summary>
        public static string GetFullFileName(string filename, FileKind fileKind = FileKind.Pdo)
        {

            if (string.IsNullOrEmpty(filename))
                return null;

            var workFolder = DependencyService.Get<IFileWorker>().GetWorkFolder();
            if (!filename.ToLower().Contains(workFolder.ToLower()))
                filename = Path.Combine(workFolder, filename);
            string ext = "";
            switch (fileKind)
            {
                case FileKind.Pdo:
                    ext = ".pdo";
                    break;
                case FileKind.Ascii:
                    ext = ".txt";
                    break;
                // Other leaves ext empty, and EndsWith("") is true, so nothing is appended.
                case FileKind.Other:
                    break;
                default:
                    break;
            }
            // This check is case-sensitive, so a name ending in ".PDO" still gets ".pdo" appended.
            if (!filename.EndsWith(ext))
                filename += ext;
            // Strips a URI scheme prefix and turns encoded spaces back into spaces.
            filename = filename.Replace("file://", "").Replace("%20", " ");
            return filename;
        }

        public static Task<bool> Delete(string filename, FileKind fileKind = FileKind.Pdo)
        {
            // The deletion runs synchronously, and the returned task is already completed with
            // true.
            File.Delete(GetFullFileName(filename, fileKind));
            if (fileKind == FileKind.Pdo)
            {
                // A measurement file may have a companion text file whose name inserts "ASCII"
                // before the first underscore of the name; that file is deleted too when present.
                filename = filename.Replace(".pdo", ".txt");
                // The search starts after the last '/', so underscores in folder names are
                // skipped. Without a '/' it starts at 0. For example, "run_1.pdo" becomes
                // "runASCII_1.txt". Names without an underscore get no companion deletion.
                var pos = filename.IndexOf("_", filename.LastIndexOf('/') + 1);
                if (pos > -1)
                {
                    string s1 = filename.Substring(0, pos);
                    string s2 = "ASCII";
                    var s3 = filename.Substring(pos, filename.Length - pos);
                    filename = GetFullFileName(s1 + s2 + s3, FileKind.Ascii);
                    if (File.Exists(filename))
                        File.Delete(filename);
                }
            }
            return Task.FromResult(true);
        }

        public static bool Exists(string filename, FileKind fileKind = FileKind.Pdo)
        {
            return File.Exists(GetFullFileName(filename, fileKind));
        }

        private static void SetParentEnabled(SfBusyIndicator busyIndicator, bool value)
        {
            // Only a StackLayout parent is toggled; any other parent is left alone.
            if (busyIndicator.Parent is StackLayout layout)
                layout.IsEnabled = value;
        }

        /// <summary>
        /// A call made while already busy is ignored, so the current message stays. IsBusy is set
        /// before UpdateProgress because that method returns early when not busy.
        /// </summary>
        public static void ShowProgress(this SfBusyIndicator busyIndicator, string message, bool blockParent = true)
        {
            if (busyIndicator.IsBusy) return;

            busyIndicator.IsBusy = true;
            UpdateProgress(busyIndicator, message);

            if (blockParent)
                SetParentEnabled(busyIndicator, false);
        }

        /// <summary>
        /// Exceptions raised by setting Title are swallowed, so a failed update leaves the old
        /// message.
        /// </summary>
        public static void UpdateProgress(SfBusyIndicator busyIndicator, string message)
        {
            if (!busyIndicator.IsBusy) return;

            try
            {
                busyIndicator.Title = message;
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Re-enables a StackLayout parent whether or not ShowProgress blocked it.
        /// </summary>
        public static void HideProgress(this SfBusyIndicator busyIndicator)
        {
            SetParentEnabled(busyIndicator, true);
            busyIndicator.IsBusy = false;
        }

        public static bool IsPdoFile(this string filename)
        {
            if (String.IsNullOrWhiteSpace(filename)) return false;

            // Lower-casing first makes ".PDO" match as well.
            return System.IO.Path.GetExtension(filename.ToLower()) == ".pdo";
        }

        /// <summary>
        /// Sends the message, stack trace, inner exception message and any extra pairs to App
        /// Center. Pairs with a null key are skipped. An extra key equal to an existing one, such
        /// as "message", makes Dictionary.Add throw.
        /// </summary>
        public static void TrackError(this Exception e, params KeyValuePair<string, string>[] additionalInfo)
        {
            var dictionary = new Dictionary<string, string>
            {
                {"message", e.Message},
                {"stacktrace", e.StackTrace}
            };

            if (e.InnerException != null)
                dictionary.Add("inner exception", e.InnerException.Message);

            foreach (var info in additionalInfo ?? new KeyValuePair<string, string>[0])
                if (info.Key != null) dictionary.Add(info.Key, info.Value);

            Crashes.TrackError(e, dictionary);
        }

        public static bool HasNetworkConnection()
        {
            NetworkAccess current = Connectivity.NetworkAccess;
            // Constrained internet access also counts as connected.
            return (current == NetworkAccess.Internet || current == NetworkAccess.ConstrainedInternet);
        }

        /// <summary>
        /// Both separators become the culture's separator, and null or blank text gives 0. Text
        /// that fails both parse attempts also gives 0. For example, "1,234.5" in a comma culture
        /// becomes "1,234,5", which has two decimal separators and returns 0.
        /// </summary>
        public static float SafeStringToFloat(string textValue)
        {
            char separatorChar = Convert.ToChar(System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat
                .NumberDecimalSeparator);

            textValue = textValue?.Replace(',', separatorChar).Replace('.', separatorChar);

            if (string.IsNullOrWhiteSpace(textValue)) return 0;
            try
            {
                return Convert.ToSingle(textValue);
            }
            catch (FormatException)
            {
                if (float.TryParse(textValue, out var result))
                    return result;
            }

            return 0;
        }

        /// <summary>
        /// Shared by the check, the cleaner and the message, so editing this array changes all
        /// three.
        /// </summary>
        private static readonly char[] ForbiddenSymbols = {'[', ']', '/', '\\', '`', '"', '\'', ',', '.' };

        public static bool NameHasForbiddenSymbols(string name)
        {
            return name.IndexOfAny(ForbiddenSymbols) > -1;
        }

        public static string CleanForbiddenSymbols(string name)
        {
            // Every occurrence of each symbol is removed, not just the first.
            foreach (var sym in ForbiddenSymbols)
                name = name.Replace(sym.ToString(), "");

            return name;
        }

        public static string MessageAboutForbiddenSymbols
        {
            get
            {
                // Each symbol is followed by a space and another space is added, so the text reads
                // "... .  cannot be used." with two spaces.
                var sb = new StringBuilder("Symbols ");
                foreach (var sym in ForbiddenSymbols)
                    sb.Append(sym).Append(" ");
                sb.Append(" cannot be used.");
                return sb.ToString();
            }
        }

    }

    /// <summary>
    /// Convert picks DownButtonStyle when the bound enum's integer equals the parameter, otherwise
    /// UpButtonStyle, so value 1 with parameter "1" gives DownButtonStyle. ConvertBack compares the
    /// resources by reference. DownButtonStyle with parameter 0, or UpButtonStyle with parameter 1,
    /// yields the first enum name; everything else yields the second, so the enum needs at least
    /// two members.
    /// </summary>
    public class EnumToStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
                                   object parameter, CultureInfo culture)
        {
            var param = (string)parameter;
            string paramString =
                ((int)value == Int16.Parse(param) ? "DownButtonStyle"
                                                 : "UpButtonStyle");

            return Xamarin.Forms.Application.Current.Resources[paramString];
        }

        public object ConvertBack(object value,
            Type targetType, object parameter, CultureInfo culture)
        {
            Int16 converterParameter = Int16.Parse(parameter.ToString());
            string[] armsEnumNames = Enum.GetNames(targetType);
            if ((value == Xamarin.Forms.Application.Current.Resources["DownButtonStyle"] && converterParameter == 0) ||
                (value == Xamarin.Forms.Application.Current.Resources["UpButtonStyle"] && converterParameter == 1))
                return Enum.Parse(targetType, armsEnumNames[0]);

            return Enum.Parse(targetType, armsEnumNames[1]);
        }
    }

    /// <summary>
    /// TrueColor and FalseColor are set on the converter instance, usually in XAML. ConvertBack
    /// always returns false.
    /// </summary>
    public class BoolToColorConverter : IValueConverter
    {
        public Color TrueColor { get; set; }
        public Color FalseColor { get; set; }

        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture) =>
            (bool)value ? this.TrueColor : this.FalseColor;

        public object ConvertBack(object value,
            Type targetType, object parameter, CultureInfo culture) => false;
    }

    /// <summary>
    /// Text that is not an integer, such as "12.5", becomes 0. ConvertBack maps a single space to
    /// 0.
    /// </summary>
    public class NumberToStringConverter : IValueConverter
    {
        private int Parse(object value)
        {
            if (!int.TryParse(value.ToString(), out var result))
                return 0;

            return result;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Parse(value).ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (string)value == " " ? 0 : Parse(value);
        }
    }

    public class StringToFloatConverter : IValueConverter
    {
        /// <summary>
        /// Uses the binding's culture for both the separator swap and parsing. NumberStyles.Float
        /// allows a sign and an exponent but no group separators.
        /// </summary>
        private float Parse(object value, CultureInfo culture)
        {
            var sep = culture.NumberFormat.NumberDecimalSeparator;
            var str = value.ToString().Replace(",", sep).Replace(".", sep);
            if (!Single.TryParse(str, NumberStyles.Float, culture.NumberFormat, out var result))
                return 0;

            return result;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Round-trips through a float, so "2,50" comes back as "2.5" under a dot culture;
            // ToString uses the current culture.
            return Parse(value, culture).ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (string)value == " " ? 0 : Parse(value, culture);
        }
    }

    public class StringToDoubleConverter : IValueConverter
    {
        /// <summary>
        /// Same parsing rules as the float converter, but at double precision.
        /// </summary>
        private double Parse(object value, CultureInfo culture)
        {
            var sep = culture.NumberFormat.NumberDecimalSeparator;
            var str = value.ToString().Replace(",", sep).Replace(".", sep);
            if (!Double.TryParse(str, NumberStyles.Float, culture.NumberFormat, out var result))
                return 0;

            return result;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Parse(value, culture).ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (string) value == " " ? 0 : Parse(value, culture);
        }
    }

    /// <summary>
    /// Declares no members of its own.
    /// </summary>
    public class VideoRendererForms : View
    {
    }
}
