/*
 * Describes one recorded .pdo data file for listing. The FileName setter parses a raw name into
 * subject, period text, recording time, display title and an ASCII flag. CreateFromPdoFile reads
 * the file header for duration, comments and the stored name, then builds an instance from them.
 * The two-argument constructor must set PDOname before FileName, because the setter falls back to
 * PDOname when the name holds no recognisable timestamp. Parse failures are reported through
 * Utilities.TrackError rather than thrown, and FileDateTime then stays at the current time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommonLib.Classes;
using loadpad.Helpers;
using loadpad.Interfaces;

namespace loadpad.FilesPagesHelpers
{
    public class NovelFileInfo : IFileInfo
    {
        public string Title { get; set; }

        /// <summary>
        /// Cleaned name returned by FileName and Name; the setter may rewrite it to drop a
        /// bracketed suffix.
        /// </summary>
        string _fileName;
        /// <summary>
        /// Name read from inside the file; only the two-argument constructor sets it, and the
        /// setter uses it as a second source for the timestamp search.
        /// </summary>
        protected string PDOname;
        public string FileName
        {
            get { return _fileName; }
            set
            {
                // Only the text before the first Consts.FileInfoDelimiter counts, with NUL
                // characters removed.
                string[] tempFName = value.Split(new[] { Consts.FileInfoDelimiter }, StringSplitOptions.None);
                _fileName = tempFName[0].Replace("\0", "");
                string name = _fileName.Replace(".pdo", "");
                try
                {
                    var index = name.IndexOf("period", StringComparison.Ordinal);
                    // A "period" marker is only taken when it starts past index 2, since the name
                    // is cut two characters before it.
                    if (index > 2)
                    {
                        var indAlt = name.LastIndexOf("period", StringComparison.Ordinal);
                        if (indAlt > 0)
                            PeriodInfo = name.Substring(indAlt - 1, name.Length - (indAlt - 1));
                        else
                        {
                            PeriodInfo = name.Substring(index - 1, name.Length - (index - 1));
                        }

                        name = name.Remove(index - 2);
                        // The period text keeps one character before "period". When it has at
                        // least 25 characters, the two-character fields at offsets 8, 11, 14, 17,
                        // 20 and 23 are rejoined, e.g. "_period_10-20-30_40-50-00" becomes
                        // "period: 10:20:30 40:50:00". Shorter text is discarded.
                        if (PeriodInfo.Length > 24)
                            PeriodInfo = "period: " + PeriodInfo.Substring(8, 2) + ":" +
                                PeriodInfo.Substring(11, 2) + ":" + PeriodInfo.Substring(14, 2) + " " +
                                PeriodInfo.Substring(17, 2) + ":" + PeriodInfo.Substring(20, 2) + ":" + PeriodInfo.Substring(23, 2);
                        else
                            PeriodInfo = "";
                    }
                    else PeriodInfo = "";
                    // A "[" and the character before it end the name, e.g. "run [2].pdo" gives
                    // name "run" and _fileName "run.pdo". The index comes from the period-trimmed
                    // name but also cuts _fileName at the same position.
                    index = name.IndexOf("[");
                    if (index > 0)
                    {
                        name = name.Substring(0, index - 1);
                        _fileName = _fileName.Substring(0, index - 1) + ".pdo";
                    }

                    SubjectName = "";
                    // Timestamp shapes are tried in order: r1 is an underscore plus yy-MM-dd and a
                    // time with milliseconds; r2 is the same with the four-digit year last; r3 has
                    // no underscore, whitespace runs and optional ":" separators, and no
                    // milliseconds; r4 has an underscore between date and time. The character
                    // classes accept "-", "|" and "." as separators.
                    Regex r1 = new Regex(@"(_[0-9]{2}[-|.][0-9]{2}[-|.][0-9]{2}\s[0-9]{2}[-|.][0-9]{2}[-|.][0-9]{2}[-|.][0-9]{3})");
                    Regex r2 = new Regex(@"(_[0-9]{2}[-|.][0-9]{2}[-|.][0-9]{4}\s[0-9]{2}[-|.][0-9]{2}[-|.][0-9]{2}[-|.][0-9]{3})");
                    Regex r3 = new Regex(@"([0-9]{2}[-|.][0-9]{2}[-|.][0-9]{2}\s+[0-9]{2}[-|.|:][0-9]{2}[-|.|:][0-9]{2})");
                    Regex r4 = new Regex(@"(_[0-9]{2}[-|.][0-9]{2}[-|.][0-9]{4}_[0-9]{2}[-|.][0-9]{2}[-|.][0-9]{2}[-|.][0-9]{3})");
                    var rList = new List<Regex>() { r1, r2, r3, r4 };
                    bool haveComplexNumbers = false;
                    bool isDateTimeHaveYearFirst = true;
                    MatchCollection dt = null;

                    // FileName (the already cleaned _fileName) is searched first, then PDOname.
                    // The first regex that matches the first non-blank string wins.
                    var strings = new[] { FileName, PDOname };
                    for (var i = 0; i < strings.Length; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(strings[i]))
                        {
                            // A timestamp found only in PDOname switches to the day-first format
                            // list below.
                            if (i == 1)
                            {
                                isDateTimeHaveYearFirst = false;
                            }

                            for (var z = 0; z < rList.Count; z++)
                            {
                                var rr = rList[z];
                                dt = rr.Matches(strings[i]);
                                if (dt.Count > 0)
                                {
                                    // An r3 match has no leading underscore and may contain runs
                                    // of whitespace, so it is handled differently when parsed.
                                    if (z == 2)
                                    {
                                        haveComplexNumbers = true;
                                    }
                                    // names[0] is the text before the match, e.g. "Ann" from
                                    // "Ann_" followed by an r1 timestamp.
                                    var names = rr.Split(strings[i], 5);
                                    SubjectName = names[0];
                                    break;
                                }
                            }

                            // Stops the outer loop once a string has matched, so PDOname is
                            // consulted only when FileName has no timestamp.
                            if (dt.Count > 0)
                            {
                                break;
                            }
                        }
                    }

                    // All matches are copied, but only the first is parsed below.
                    var dtList2 = new string[dt.Count];
                    for (var i = 0; i < dtList2.Length; i++)
                    {
                        dtList2[i] = dt[i].Value;
                    }

                    // This default remains whenever no timestamp is found or parsing throws.
                    FileDateTime = DateTime.Now;
                    string tempDate = "";
                    var dtFormat = new string[5];
                    if (dtList2.Length > 0)
                    {
                        // r3 matches are used whole after collapsing whitespace runs to one space.
                        // Other matches lose their leading underscore.
                        if (haveComplexNumbers)
                        {
                            string dtPattern = @"\s+";
                            string dtReplacement = " ";
                            Regex rt = new Regex(dtPattern);
                            dtList2[0] = rt.Replace(dtList2[0], dtReplacement);
                            tempDate = dtList2[0];
                        }
                        else
                        {
                            // The underscore between date and time (r4) reads as the space the
                            // formats have.
                            if (dtList2[0].Length > 1)
                                tempDate = dtList2[0].Substring(1, dtList2[0].Length - 1).Replace('_', ' ');
                        }


                        // Formats are tried in array order. For example, an r1 match "_yy-MM-dd
                        // HH-mm-ss-fff" becomes "yy-MM-dd HH-mm-ss-fff" and fits the first entry.
                        if (isDateTimeHaveYearFirst)
                        {
                            dtFormat[0] = "yy-MM-dd HH-mm-ss-fff";
                            dtFormat[1] = "yy:MM:dd HH:mm:ss.fff";
                            dtFormat[2] = "dd-MM-yyyy HH-mm-ss-fff";
                            dtFormat[3] = "dd.MM.yy HH-mm-ss-fff";
                            dtFormat[4] = "yy-MM-dd HH-mm-ss";
                        }
                        else
                        {
                            // A timestamp taken from PDOname uses day-first formats, and the
                            // second and third choices depend on whether r3 matched.
                            dtFormat[0] = "dd.MM.yy HH-mm-ss-fff";
                            if (haveComplexNumbers)
                            {
                                dtFormat[1] = "dd.MM.yy HH:mm:ss";
                                dtFormat[2] = "dd/MM/yy HH:mm:ss";
                            }
                            else
                            {
                                dtFormat[1] = "dd:MM:yy HH:mm:ss.fff";
                                dtFormat[2] = "dd-MM-yyyy HH-mm-ss-fff";
                            }
                        }

                        // When no format fits, a FormatException is thrown; the catch below
                        // records it and FileDateTime keeps DateTime.Now.
                        FileDateTime =
                            DateTime.ParseExact(tempDate, dtFormat, CultureInfo.InvariantCulture, DateTimeStyles.None);
                    }

                    // Fallback for when no regex matched or the match began the string: the text
                    // before the first underscore, e.g. "Ann_x.pdo" gives "Ann". It is skipped if
                    // an exception was thrown earlier.
                    if (SubjectName == "")
                    {
                        index = FileName.IndexOf("_");
                        if (index > -1)
                        {
                            SubjectName = FileName.Substring(0, index);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is tracked with the period-trimmed name, and the setter carries
                    // on, so Title and HaveASCII are still set.
                    Utilities.TrackError(ex, new KeyValuePair<string, string>("DateTime", name));
                }
                // Built from the date part of FileDateTime only, in yyyy-MM-dd form.
                this.Title = "Data collection on " + FileDateTime.ToString("yyyy-MM-dd");

                // Identify the presence of an ascii file from the collection
                HaveASCII = false;

                // HaveASCII becomes true only when the name has an underscore outside the ".pdo"
                // extension and also contains "ASCII". CreateFromPdoFile replaces this value
                // afterwards.
                if (FileName.Replace(".pdo", "").IndexOf("_", StringComparison.Ordinal) > -1)
                {
                    HaveASCII = FileName.IndexOf("ASCII", StringComparison.Ordinal) != -1;
                }
            }
        }

        public string SubjectName { get; set; }
        public string PeriodInfo { get; set; }

        public DateTime FileDateTime { get; set; }
        public TimeSpan Duration { get; set; }
        public string Comments { get; set; }
        public bool HaveASCII { get; set; }

        /// <summary>
        /// Returns the cleaned FileName; derived types may override it.
        /// </summary>
        public virtual string Name
        {
            get { return FileName; }
        }

        public string FullFilename { get; set; }

        /// <summary>
        /// The date of FileDateTime as yyyy-MM-dd; the current date-time string is used only if
        /// formatting throws.
        /// </summary>
        public string DateTimeFormatted
        {
            get
            {
                string res = DateTime.Now.ToString();
                try
                {
                    res = FileDateTime.ToString("yyyy-MM-dd");
                }
                catch (Exception)
                {
                    // ignored
                }

                return res;
            }
        }

        public bool HasDurationForDisplay {
            // False for files whose Duration was never set or came out as zero.
            get => Duration != TimeSpan.Zero;
        }

        public NovelFileInfo(string filename)
        {
            FileName = filename;
        }

        /// <summary>
        /// PDOname is assigned first because the FileName setter reads it. The given filename is
        /// kept only if it is non-blank and contains "_"; otherwise the name from inside the file
        /// is parsed instead.
        /// </summary>
        public NovelFileInfo(string filename, string filenameFromFile)
        {
            PDOname = filenameFromFile;

            bool useOriginalFilename = string.IsNullOrWhiteSpace(filename) || filename.IndexOf("_", StringComparison.Ordinal) == -1;
            FileName = useOriginalFilename ? filenameFromFile : filename;
        }

        /// <summary>
        /// Create NovelFileInfo object from specified PDO filename
        /// </summary>
        /// <param name="filename">Full path to filename</param>
        /// <returns></returns>
        public static async Task<NovelFileInfo> CreateFromPdoFile(string filename)
        {
            // Returns null for an empty name, a missing file, or a file no longer than
            // LibConsts.MainHeaderLength.
            if (string.IsNullOrEmpty(filename)) { return null; }
            filename = Utilities.GetFullFileName(filename);
            if (!File.Exists(filename)) { return null; }
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                if (fs.Length > LibConsts.MainHeaderLength)   // Check size (minimum size)
                {
                    byte[] startBytes = new byte[4];
                    // The first byte is the device count; a failed read counts as zero, so only
                    // the first device block is read.
                    if (fs.Read(startBytes, 0, 1) != 1) { startBytes[0] = 0; }
                    byte numberOfDevices = startBytes[0];

                    // First device block: a float time per frame at offset 260, four skipped
                    // bytes, then an int from which one is subtracted to get the frame count.
                    fs.Seek((260), SeekOrigin.Begin);
                    await fs.ReadAsync(startBytes, 0, 4);
                    float timePerFrame1 = BitConverter.ToSingle(startBytes, 0);
                    await fs.ReadAsync(startBytes, 0, 4);     // time
                    await fs.ReadAsync(startBytes, 0, 4);
                    int framesCount1 = BitConverter.ToInt32(startBytes, 0) - 1;
                    // Frame counts above 360,000,000 are treated as zero.
                    if (framesCount1 > (10000000 * 36)) { framesCount1 = 0; }

                    // Get frames params of second device
                    float timePerFrame2 = 0;
                    int framesCount2 = 0;
                    if (numberOfDevices > 1)
                    {
                        // The second device block lies one LibConsts.MainHeaderLength further on,
                        // with the same layout.
                        fs.Seek((260 + LibConsts.MainHeaderLength), SeekOrigin.Begin);
                        await fs.ReadAsync(startBytes, 0, 4);
                        timePerFrame2 = BitConverter.ToSingle(startBytes, 0);
                        await fs.ReadAsync(startBytes, 0, 4);     // time
                        await fs.ReadAsync(startBytes, 0, 4);
                        framesCount2 = BitConverter.ToInt32(startBytes, 0) - 1;
                        if (framesCount2 > (10000000 * 36)) { framesCount2 = 0; }
                    }

                    // Get PDO name
                    fs.Seek((4), SeekOrigin.Begin);
                    // The name length sits at offset 4. Values above 252 are ignored, and the full
                    // path is then kept as the stored name.
                    await fs.ReadAsync(startBytes, 0, 4);
                    int namelen = BitConverter.ToInt32(startBytes, 0);
                    if (namelen > 252) { namelen = 0; }
                    string filenameFromFile = filename;
                    byte[] filenameData;
                    if (namelen > 0)
                    {
                        filenameData = new byte[namelen + 1];
                        // namelen + 1 bytes are read and turned into the stored name.
                        await fs.ReadAsync(filenameData, 0, namelen + 1);
                        filenameFromFile = Utilities.ByteArrayToString(filenameData);
                    }

                    // Get comments
                    fs.Seek((LibConsts.CommentBaseOffcet), SeekOrigin.Begin);
                    // The comment length sits at LibConsts.CommentBaseOffcet, followed by the
                    // text. Lengths above LibConsts.CommentLength count as no comment.
                    await fs.ReadAsync(startBytes, 0, 4);
                    int commentLengtn = BitConverter.ToInt32(startBytes, 0);
                    if (commentLengtn > LibConsts.CommentLength) { commentLengtn = 0; }
                    string comments = "";
                    if (commentLengtn != 0) // comment exists
                    {
                        filenameData = new byte[commentLengtn];
                        await fs.ReadAsync(filenameData, 0, commentLengtn);
                        comments = Utilities.ByteArrayToString(filenameData);
                    }


                    // Duration is the longer of the two device recordings in milliseconds, e.g. a
                    // stored count of 1001 at 40 per frame gives 1000 × 40 = 40,000 ms. The
                    // initializer runs after the constructor, so its HaveASCII = false replaces
                    // what the FileName setter computed.
                    NovelFileInfo nfi = new NovelFileInfo(Path.GetFileName(filename), filenameFromFile)
                    {
                        Duration = TimeSpan.FromMilliseconds(Math.Max(framesCount1 * timePerFrame1, framesCount2 * timePerFrame2)),
                        Comments = comments, HaveASCII = false, FullFilename = filename
                    };

                    var actualFilename = filename.Replace(".pdo", "");
                    // The underscore search starts after the last "/", so underscores in directory
                    // names are ignored; without one, HaveASCII stays false.
                    var index = actualFilename.IndexOf("_", actualFilename.LastIndexOf('/') + 1, StringComparison.Ordinal);
                    if (index > -1)
                    {
                        // The export is looked for by inserting "ASCII" before the first
                        // underscore of the name, so "Ann_x.pdo" maps to "AnnASCII_x.txt".
                        bool fileExists = Utilities.Exists(actualFilename.Substring(0, index) + "ASCII" + actualFilename.Substring(index, actualFilename.Length - index) + ".txt", FileKind.Ascii);
                        nfi.HaveASCII = fileExists;
                    }

                    return nfi;
                }
            }
            return null;
        }
    }

}
