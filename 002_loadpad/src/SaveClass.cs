/*
 * Saves a recording through one shared instance: SaveStandartPDO builds the file names, writes the
 * comment into the headers and creates a PDOTranslator. It then writes the binary file through
 * PartSaveARecClass.CreateBigFile or through TranslateToFile and IFileWorker.SaveFileAsync, and
 * can add an ASCII export afterwards. Results are reported through the FileSaved and
 * FileSavingError events. The translator is kept in a field so the finally block can close its
 * writer and stream. SaveASCIIOnly reuses the same path with onlyASCII set.
 */
using System;
using System.Text;
using Xamarin.Forms;
using CommonLib;
using CommonLib.Classes;
using CommonLib.Classes.Files;
using LargeList;
using loadpad.Acceleration;
using loadpad.Classes;
using loadpad.Helpers;

namespace loadpad
{
    public class SaveClass
    {
        public delegate void FileSavedEventHandler(object sender, FileSavedEventArgs e);
        public event FileSavedEventHandler FileSaved;

        public delegate void FileSavingErrorEventHandler(object sender, FileSavingErrorEventArgs e);
        public event FileSavingErrorEventHandler FileSavingError;

      

        /// <summary>
        /// Static and public, so other code can take the same lock; here it guards TranslateToFile
        /// and the ASCII export.
        /// </summary>
        public static object LockSaveObj = new object();





        private PDOTranslator _myPDO;
        private static SaveClass instance;

        /// <summary>
        /// Creates the instance on the first call and returns that same object afterwards.
        /// </summary>
        public static SaveClass Instanse()
        {
            if (instance == null)
                instance = new SaveClass();

            return instance;
        }

        private SaveClass()
        {

        }

        /// <summary>
        /// Returns the base file name used, or null if an exception escaped or the OBM save failed.
        /// startLine/endLine of -1 select the whole recording.
        /// </summary>
        public string SaveStandartPDO(ThreadSafeList<AccelerationValue> accelerationValues, DataFilePDO[] values, AHeaders headers, bool withASCII, string comment, string baseFileName = null,
           bool onlyASCII = false, int startLine = -1, int endLine = -1, bool useOBMSave = false)
        {
            try
            {
              
                // Only fresh saves (no baseFileName) qualify. Hours is the hour component of the
                // TimeSpan, so 2h30m gives 2 and qualifies, while 1h59m gives 1 and does not. At
                // least 2,000,000 items or more than 2e9 from DevMemInfo is also required.
                bool useBigFile = baseFileName == null && ((FileListClass.FLC.GetMeasurementTime().Hours > 1 && (FileListClass.FLC.MaxCount >= 2e6 || DependencyService.Get<IMainActivity>().DevMemInfo() > 2e9)));

                string serviceNumber = Utilities.DateForFileName();

                string ascName = LibGlobalSettings.Settings.SubjectName + "ASCII_" + serviceNumber;
                if (baseFileName != null)
                {
                    // baseFileName must contain '_'. Otherwise IndexOf returns -1, Substring
                    // throws, and the outer catch returns null.
                    int n = baseFileName.IndexOf("_");

                    // Inserts "ASCII" before the first underscore, for example "abc_123" becomes
                    // "abcASCII_123".
                    ascName = baseFileName.Substring(0, n) + "ASCII" + baseFileName.Substring(n, baseFileName.Length - n);
                }

                if (string.IsNullOrEmpty(ascName))
                {
                    ascName = "pedoped";
                }

                string filename = baseFileName;

                if (string.IsNullOrEmpty(filename))
                {
                    filename = LibGlobalSettings.Settings.SubjectName + "_" + serviceNumber;
                }

                string checkName;
                string extTmp;

                // withASCII alone selects Ascii, so the existence check tests the .txt name even
                // when a .pdo is also written.
                var kind = withASCII || onlyASCII ? FileKind.Ascii : FileKind.Pdo;

                if (kind == FileKind.Ascii)
                {
                    checkName = ascName;
                    extTmp = ".txt";
                }
                else
                {
                    checkName = filename;
                    extTmp = ".pdo";
                }

                // The extension is added only if it is not already there, compared
                // case-insensitively.
                if (!checkName.ToLower().EndsWith(extTmp))
                {
                    checkName += extTmp;
                }

                if (Utilities.Exists(checkName, kind) && string.Equals(PdoDataset.PD.Comment, comment))
                {
                    FileSavingError?.Invoke(this, new FileSavingErrorEventArgs(filename, kind, "File exists"));
                    // Returns early only if the file exists and the comment equals the dataset's
                    // stored comment; a different comment lets the save continue.
                    return filename;
                }

                if (headers != null)
                {
                    if (comment != null && headers.header != null && headers.header.Length > 0)
                    {
                        Encoding enc = Encoding.GetEncoding("utf-8");
                        PdoDataset.PD.Comment = comment;
                        // comment_length counts bytes, not characters: "é" encodes to 2 bytes.
                        headers.header[0].comment = enc.GetBytes(comment);
                        headers.header[0].comment_length = headers.header[0].comment.Length;
                    }

                    if (comment != null)
                    {
                        PdoDataset.PD.Comment = comment;
                    }

                    // An empty list lets accelerationValues.Count yield 0 below.
                    if (accelerationValues == null)
                    {
                        accelerationValues = new ThreadSafeList<AccelerationValue>(null);
                    }

                    // The marker is cleared only for fresh saves that write a PDO file; with a
                    // base name, or for ASCII-only saves, it stays as set.
                    if (baseFileName == null && !onlyASCII)
                    {
                        headers.addDataHeader.add_kennung = null;
                    }

                 

                    // Two or more main headers give 1, one gives 0, and a null array also gives 0
                    // because the null comparison is false.
                    headers.addDataHeader.LEFT_RIGHT_MARKED = headers.header?.Length > 1 ? 1 : 0;
                    _myPDO = new PDOTranslator(headers, accelerationValues.Count, startLine, endLine);

                    DataFilePDO[] saveHeaders = null; 

                    bool saveRes = true;

                    if (!onlyASCII)
                    {
                        bool isOK = false;

                        // The big-file writer is tried first. If it fails under useOBMSave, an
                        // error is raised and null is returned. If it fails without that flag,
                        // isOK stays false and the TranslateToFile path below runs.
                        if (useBigFile ||useOBMSave)
                        {
                            saveRes = isOK =  loadpad.Classes.PartSaveARecClass.Init("").CreateBigFile(filename, _myPDO);

                            if (isOK)
                            {
                                FileSaved?.Invoke(this, new FileSavedEventArgs(filename, FileKind.Pdo, "Measurement saved", comment));

                            }
                            else if (useOBMSave)
                            {
                                FileSavingError?.Invoke(this, new FileSavingErrorEventArgs(filename, FileKind.Pdo, "File saving error"));
                                return null;
                            }
                        }

                        if (!isOK && !useOBMSave)
                        {
                            lock (LockSaveObj)
                            { 
                                 _myPDO.SetMeasurmentValues(saveHeaders);
                                 

                                try
                                {
                                    // Writes the selected range of startLine and endLine; -1
                                    // selects the whole recording.
                                    saveRes = _myPDO.TranslateToFile(
                                        accelerationValues.Count,-1, startLine,
                                        endLine,
                                        filename);
                                }
                                catch (Exception e)
                                {
                                    // Only the "CoreFileError" message raises the "Rewriting file"
                                    // event. Every exception is tracked, the stream is closed, and
                                    // the data is written again with CreateBigFile, whose result
                                    // becomes saveRes.
                                    if (e.Message == "CoreFileError")
                                    {
                                        FileSavingError?.Invoke(this, new FileSavingErrorEventArgs(filename,FileKind.Pdo, "Rewriting file", e));
                                    }

                                    Utilities.TrackError(e);

                                    _myPDO.fileStream.Close();

                                    saveRes = isOK = PartSaveARecClass.Init("").CreateBigFile(filename, _myPDO);
                                }
                               
                                if (saveRes)
                                {
                                    // The translator's stream is handed to the platform file
                                    // worker, and success is reported.
                                    DependencyService.Get<IFileWorker>().SaveFileAsync(filename, _myPDO.fileStream);

                                    FileSaved?.Invoke(this, new FileSavedEventArgs(filename, FileKind.Pdo, "Measurement saved", comment));

                                }
                             }
                        }
                    }

                    // saveRes starts as true, so an ASCII-only call always reaches the export;
                    // after a binary write it runs only if that write succeeded.
                    if (saveRes && withASCII)
                    {
                        lock (LockSaveObj)
                        {
                            InternalSaveASCII(ascName, startLine, endLine, _myPDO.StartPoits, _myPDO.EndPoits, comment);
                        }
                    }

                   

                }

                // Drops the translator's point and buffer arrays and clears temporary files before
                // the name is returned.
                _myPDO.EndPoits = null;
                _myPDO.StartPoits = null;
                _myPDO.fileArray = null;

                PartSaveARecClass.Init("").CleanTemp(true);
                
                return filename;
            }
            catch (Exception e)
            {
                // The restore hint is shown only for fresh saves; the general save-error toast is
                // shown for every caught exception.
                if (baseFileName == null)
                {
                    DependencyService.Get<IMainActivity>().
                        MakeLongToast("You can try to restore File. Please restart the program.");
                 }

                DependencyService.Get<IMainActivity>().ShowSaveErrorToast();
                Utilities.TrackError(e);
                return null;
            }
            finally
            {
                // finally also runs after the early returns, so the writer and stream are closed
                // on every exit.
                GC.WaitForPendingFinalizers();
                _myPDO?.binaryWriter?.Close();
                _myPDO?.fileStream?.Close();

                if (_myPDO != null)
                {
                    _myPDO.fileArray = null;
                }

                DependencyService.Get<IFileWorker>().CollectCG();
            }
        }

        public void SaveASCIIOnly(ThreadSafeList<AccelerationValue> accelerationValues, AHeaders headers, string baseFileName, int startLine = -1, int endLine = -1)
        {
            // Passes the dataset's current comment, so when the ASCII file already exists the
            // comment check matches and the call returns with "File exists".
            SaveStandartPDO(accelerationValues, null, headers, true, PdoDataset.PD.Comment, baseFileName, true, startLine, endLine);
        }

        /// <summary>
        /// Resolves the full ASCII path and passes the dataset, file list, range, translator points
        /// and AccelerationClass cut lines to FileSaver.SaveAscii. The result goes to FileSaved or
        /// FileSavingError. An exception becomes false plus an error event, naming the full path
        /// once it has been resolved.
        /// </summary>
        bool InternalSaveASCII(string filename, int startLine, int endLine, long[] startPoints, long[] endPoints, string comment)
        {
            try
            {
                filename = Utilities.GetFullFileName(filename, FileKind.Ascii);

                bool result = FileSaver.SaveAscii(filename, PdoDataset.PD, FileListClass.FLC, startLine, endLine, startPoints, endPoints, AccelerationClass.startCutLine, AccelerationClass.stopCutLine);

                if (result)
                {
                    FileSaved?.Invoke(this, new FileSavedEventArgs(filename, FileKind.Ascii, "ASCII saved", comment));
                }
                else
                {
                    FileSavingError?.Invoke(this, new FileSavingErrorEventArgs(filename, FileKind.Ascii, "Error saving ASCII file"));
                }

                return result;
            }
            catch (Exception ex)
            {
                Utilities.TrackError(ex);

                FileSavingError?.Invoke(this, new FileSavingErrorEventArgs(filename, FileKind.Ascii, "Error saving ASCII file", ex));
                return false;
            }
        }
    }
}
