/*
 * Describes a file by title, short and full filenames, timestamp, subject, period text, duration,
 * comments and an ASCII flag.
 */
using System;

namespace loadpad.Interfaces
{
    public interface IFileInfo
    {
        string Title { get; set; }

        string FileName { get; set; }

        DateTime FileDateTime { get; set; }

        string SubjectName { get; set; }

        string PeriodInfo { get; set; }

        TimeSpan Duration { get; set; }

        string Comments { get; set; }

        bool HaveASCII { get; set; }

        string FullFilename { get; set; }
    }
}
