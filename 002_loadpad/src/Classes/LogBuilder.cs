/*
 * Fluent builder that fills a single LogOptions. Each method sets one property and returns the
 * same builder. Build returns that same instance, so builder calls made after Build still change
 * it. When the caller argument is omitted, Init records the calling member's name through
 * CallerMemberName.
 */
using loadpad.Interfaces;
using System;
using System.Runtime.CompilerServices;
using System.Text;

namespace loadpad.Classes
{
    public class LogBuilder
    {
        private readonly LogOptions _options = new LogOptions();

        public LogBuilder Init(string message = "", [CallerMemberName] string caller = "")
        {
            _options.Message = message;
            _options.Caller = caller;
            return this;
        }
        public LogBuilder Init(StringBuilder sb, [CallerMemberName] string caller = "")
        {
            _options.Message = sb.ToString();
            _options.Caller = caller;
            return this;
        }

        public LogBuilder AddException(Exception exception)
        {
            _options.Exception = exception;
            return this;
        }

        public LogBuilder AddDevice(IBleDevice device)
        {
            _options.Device = device;
            return this;
        }

        public LogBuilder NeedFlush(bool flush = false)
        {
            _options.FlushToFile = flush;
            return this;
        }

        public LogOptions Build()
        {
            return _options;
        }

    }
}
