/*
 * Holds the parts of one log entry and formats them into text. The line is the current time as
 * HH:mm:ss:fff, then the device name if a device is set, the caller and the message, all separated
 * by spaces, then a line break. Example: caller "Connect", message "ok", no device gives
 * "14:05:09:123 Connect ok" plus a newline.
 */
using loadpad.Interfaces;
using System;
using System.Text;

namespace loadpad.Classes
{
    public class LogOptions
    {
        private const string Delimiter = " ";
        private const string DateFormat = "HH:mm:ss:fff";

        public string Message { get; set; }

        public string Caller { get; set; }

        public Exception Exception { get; set; }

        public bool FlushToFile { get; set; }
        public IBleDevice Device { get; set; }

        public StringBuilder GetBuilder()
        {
            var sb = new StringBuilder(DateTime.Now.ToString(DateFormat))
                .Append(Delimiter);

            if (Device != null)
                sb.Append("Device: " + Device.Name)
                    .Append(Delimiter);

            sb.Append(Caller)
                .Append(Delimiter);

            sb.Append(Message);

            // Exception details come on extra lines: message, stack trace, and the inner
            // exception's message if there is one.
            if (Exception != null)
            {
                sb.AppendLine()
                    .AppendLine("error message: ")
                    .AppendLine(Exception?.Message)
                    .AppendLine("error trace: ")
                    .AppendLine(Exception?.StackTrace);
                if(Exception.InnerException != null)
                    sb.Append("inner error message: ")
                        .AppendLine(Exception?.InnerException.Message);
                sb
                    .Append(Delimiter);
            }

            sb.AppendLine();

            return sb;
        }

        public override string ToString() => GetBuilder().ToString();
    }
}
