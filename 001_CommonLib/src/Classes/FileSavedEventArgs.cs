using System;

namespace CommonLib.Classes
{
    /// <summary>
    /// Raised when a file has been written.
    /// </summary>
    public class FileSavedEventArgs : EventArgs
    {
        public string Filename { get; }
        public FileKind FileKind { get; }
        public string Message { get; }
        public string Comment { get; }

        public FileSavedEventArgs(string filename, FileKind kind, string message, string comment)
        {
            Filename = filename;
            FileKind = kind;
            Message = message;
            Comment = comment;
        }
    }

    /// <summary>
    /// Raised when a file could not be written.
    /// </summary>
    public class FileSavingErrorEventArgs : EventArgs
    {
        public string Filename { get; }
        public FileKind FileKind { get; }
        public string Message { get; }
        public Exception Exception { get; }

        public FileSavingErrorEventArgs(string filename, FileKind kind, string message, Exception e = null)
        {
            Filename = filename;
            FileKind = kind;
            Message = message;
            Exception = e;
        }
    }
}
