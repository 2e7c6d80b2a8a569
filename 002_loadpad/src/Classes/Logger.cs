/*
 * Reads per-log flags from the JSON file "loadsol.config" in the work folder. Each flag is false
 * unless the file has an object under the log's name with that flag set; a read or parse error
 * leaves the rest false. Entries are formatted by LogOptions, can be filtered, and are sent to the
 * console through IMainActivity, to a file through IFileWorker.SaveDebug, or to both.
 */
using CommonLib.Classes;

namespace loadpad.Classes
{
    using loadpad.Helpers;
    using System;
    using System.IO;
    using System.Json;
    using Xamarin.Forms;

    public class Logger
    {
        private  int counter;

        private  bool debugInitialized;

        private readonly bool needWriteToConsole;
        private readonly bool needWriteToFile;
        private readonly bool needWriteForceValues;

        public string LogFilename { get; set; }

        public Logger(string logFilename = "")
        {
            var file = logFilename;
            needWriteToConsole = false;
            needWriteToFile = false;
            try
            {
                // The file name is appended directly to the work-folder string, without
                // Path.Combine.
                var filename = DependencyService.Get<IFileWorker>().GetWorkFolder() + "loadsol.config";
                if (Utilities.Exists(filename, FileKind.Other))
                    using (var fs = new FileStream(filename, FileMode.Open))
                    {
                        var json = JsonValue.Load(fs);

                        if (json.ContainsKey(file))
                        {
                            if (json[file].ContainsKey("NeedWriteToConsole"))
                                needWriteToConsole = (bool)json[file]["NeedWriteToConsole"];
                            if (json[file].ContainsKey("NeedWriteToFile"))
                                needWriteToFile = (bool)json[file]["NeedWriteToFile"];
                            if (json[file].ContainsKey("NeedWriteForceValues"))
                                needWriteForceValues = (bool)json[file]["NeedWriteForceValues"];

                        }
                    }
            }
            catch (Exception)
            {
            }

            LogFilename = file;
            if (needWriteToFile)
                InitWriteToFile();
        }

      /// <summary>
      /// Adds the work-folder prefix to LogFilename and deletes any existing file so that each run
      /// starts a new log. debugInitialized becomes true only when none of this throws.
      /// </summary>
      private void InitWriteToFile()
      {
          try
          {

              LogFilename = DependencyService.Get<IFileWorker>().GetWorkFolder() + LogFilename;
              counter = 0;
              if (Utilities.Exists(LogFilename, FileKind.Other))
                  Utilities.Delete(LogFilename, FileKind.Other);
              debugInitialized = true;
          }
          catch (Exception)
          {
          }
      }

        public void WriteDebugLog(string message, bool flush =false)
        {
            WriteDebugLog(new LogBuilder().Init(message).NeedFlush(flush));
        }

        public void WriteDebugLog(string message, Exception e, bool flush = false)
        {
            WriteDebugLog(new LogBuilder().Init(message).AddException(e).NeedFlush(flush));
        }

        public void WriteDebugLog(LogBuilder builder)
        {
            var sb = builder.Build().GetBuilder();
            var message = sb.ToString();
            // Unless force logging is on, any entry whose full text contains "DoForceData:" or
            // "InternalDataProducer:" is dropped, including matches inside exception text.
            if (!needWriteForceValues)
                if (message.Contains("DoForceData:") || message.Contains("InternalDataProducer:"))
                    return;
            if (needWriteToConsole)
                DependencyService.Get<IMainActivity>().WriteDeviceDebugLog(message);
            if (needWriteToFile)
            {

                // Initialization is retried on each write; while it keeps failing, messages are
                // not written to the file.
                if (!debugInitialized)
                {
                    InitWriteToFile();
                    if (!debugInitialized)
                        return;
                }

                counter++;
                DependencyService.Get<IFileWorker>().SaveDebug(LogFilename, sb);
                counter = 0;
            }
        }

        
    }
}
