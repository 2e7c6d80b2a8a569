/*
 * Writes device readings and optional acceleration samples to a tab-separated text file, returning
 * true on success and false after logging any exception. SaveAscii first builds four header lines
 * (file name, comment, device and zone captions, unit captions). It then derives a row range from
 * StartLine and EndLine, or from the per-device StartPoints and EndPoints when these differ from
 * them. Rows are built in parallel by the local BuildBuffer into the shared bufferLines array, one
 * slot per row, and written as one block, or in blocks of 100000 rows with progress reported
 * through callback when the range exceeds a million rows. Header captions and row cells follow the
 * same per-device rules so their columns line up.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;
using CommonLib.Interfaces;
using static CommonLib.Classes.LibUtilities;

namespace CommonLib.Classes.Files
{
    /// <summary>
    /// Holds only the static SaveAscii export and keeps no state between calls.
    /// </summary>
    public class FileSaver
    {
        /// <summary>
        /// Row indexes are half-open: rows from start up to but not including end are written. A
        /// negative StartLine means row 0 and a negative EndLine means the computed row count.
        /// StartPoints and EndPoints, when given, are indexed by device position and need an entry
        /// for each device. AccStartIndex and AccStopIndex select an inclusive slice of AccValues
        /// aligned to the first written row.
        /// </summary>
        public static bool SaveAscii(string filename
            , IPdoHeader header
            , IFileListClass fileListClass
            , Int32 StartLine = -1
            , Int32 EndLine = -1
            , long[] StartPoints = null
            , long[] EndPoints = null
            , long AccStartIndex = -1
            , long AccStopIndex = -1
            , Action<long, long> callback = null)
        {
            
            // Set when any per-device start or end point differs from StartLine or EndLine; it is
            // evaluated only when both arrays are supplied, and later widens the row range to
            // cover every device window.
            bool pointsDiffer = false;

            if (StartPoints != null && EndPoints != null)
            {
                for (int i = 0; i < StartPoints.Length; i++)
                {
                    if (StartLine != StartPoints[i])
                    {
                        pointsDiffer = true;
                    }
                }

                for (int i = 0; i < EndPoints.Length; i++)
                {
                    if (EndLine != EndPoints[i])
                    {
                        pointsDiffer = true;
                    }
                }
            }


            try
            {
                Int32 maxCount = 0;
                // maxCount becomes the largest list length plus four, compared against the already
                // padded value: counts 100 then 105 give 104 and then 109, while 100 then 102 stay
                // at 104.
                foreach (IDeviceDescription device in header.DeviceDescriptions)
                {
                    Int32 countOfLines = fileListClass.GetDataList(device.DeviceName).Count;
                    Debug.WriteLine("SaveAscii"+"  ->  countOfLines == " + fileListClass.GetDataList(device.DeviceName).Count);
                    if (countOfLines > 0)
                    {
                        maxCount = countOfLines > maxCount ? countOfLines + 4 : maxCount;
                    }
                }

                string[] lines = new string[4];
                // When no device has any rows, maxCount stays at zero; the exception is caught
                // below, so the caller just gets false.
                if (maxCount == 0)
                {
                    throw new Exception("Error save ASCII \n No fileListClass");
                }

                // Only the name after the last directory separator is written; with no separator
                // LastIndexOf gives -1, so Substring(0) keeps the whole string.
                lines[0] = "File: " + filename.Substring(filename.LastIndexOf(Path.DirectorySeparatorChar) + 1) + "\n";
                lines[1] = "Comment:" + header.Comment + "\n";

                // Every device gets its columns, an empty one too, as in the rows.
                for (int i = 0; i < header.DevicesCount; i++)
                {
                    IDataList currentDataList = fileListClass.GetDataList(header.DeviceDescriptions[i].DeviceName);

                    // Devices in the caption row are separated by an extra space and tab.
                    if (i > 0)
                    {
                        lines[2] += " \t";
                    }

                    IDeviceDescription deviceDescription = header.DeviceDescriptions[i];
                    if (currentDataList.Description.SensorCount > 1)
                    {
                        for (int j = 0; j < currentDataList.Description.SensorCount; j++)
                        {
                            // Without pressure, a multi-sensor device gets one column per zone
                            // plus a column named after the device, which the rows fill from
                            // sensor index 0; with pressure, zone names are prefixed with the
                            // device name and that extra column is left out. Zones must hold at
                            // least SensorCount entries.
                            if (!fileListClass.Settings.IsPressurePresent)
                                lines[2] += "\t" + deviceDescription.Zones[j].Name;
                            else
                                lines[2] += "\t" + deviceDescription.DeviceName + ":" + deviceDescription.Zones[j].Name;
                        }

                        if (!fileListClass.Settings.IsPressurePresent)
                            lines[2] += "\t" + deviceDescription.DeviceName;
                    }
                    else
                    {
                        lines[2] += "\t" + deviceDescription.DeviceName;
                    }

                    // Each device block in the unit row begins with a time caption because every
                    // data row repeats a time cell per device.
                    lines[3] += "Time[secs]\t";

                    string unitCaption = fileListClass.Settings.IsPressurePresent ? "Pressure[kPa]" : "Force[N]";

                    for (int j = 0; j < currentDataList.Description.SensorCount; j++)
                    {
                        lines[3] += unitCaption + "\t";
                    }

                    // Matches the extra device-named caption in the row above and the sensor-0
                    // cell in each data row.
                    if (currentDataList.Description.SensorCount > 1 && !fileListClass.Settings.IsPressurePresent)
                    {
                        lines[3] += unitCaption + "\t";
                    }
                }

                lines[2] += "\n";

                // All four acceleration captions are appended unconditionally, even when the
                // acceleration setting is off and the rows carry no such cells.
                for (int i = 0; i < 4; i++)
                {
                    switch (i)
                    {
                        case 0:
                            lines[3] += "Time\t";
                            break;
                        case 1:
                            lines[3] += "AccX\t";
                            break;
                        case 2:
                            lines[3] += "AccY\t";
                            break;
                        case 3:
                            lines[3] += "AccZ\t";
                            break;
                    }
                }

                // Asks the next full blocking collection to compact the large object heap once;
                // the large string arrays built below are allocated there.
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;

                // With no explicit end, a longer acceleration list extends the row count so that
                // all of its samples are written.
                if (EndLine == -1 && maxCount < fileListClass.AccValues.Count)
                {
                    maxCount = fileListClass.AccValues.Count;
                }

                // Example: StartLine -1 and EndLine -1 with maxCount 104 give rows 0 through 103.
                long start = StartLine < 0 ? 0 : StartLine;
                long end = EndLine < 0 ? maxCount : EndLine;


                lines[3] += "\n";

                // FileMode.Create replaces any existing file. The header lines are written and
                // flushed before any data row is built.
                using (FileStream fs = new FileStream(filename, FileMode.Create))
                {
                    using (BufferedStream buffStream = new BufferedStream(fs, 512000))
                    {
                        using (StreamWriter writer = new StreamWriter(fs))
                        {
                            foreach (string line in lines)
                            {
                                writer.Write(line);
                            }

                            writer.Flush();
                            // Shared by every parallel row: each row writes only its own slot, row
                            // - startIndex, so no two iterations touch the same element.
                            string[] bufferLines = null;


                            // Builds rows startIndex up to endIndex into bufferLines, which the
                            // caller must already have sized to endIndex - startIndex. It reads
                            // start from the enclosing scope, so it sees the widened start
                            // assigned further down.
                            void BuildBuffer(long startIndex, long endIndex)
                            {
                                Parallel.For(startIndex, endIndex, (row) =>
                                {
                                    var sbLine = new System.Text.StringBuilder();

                                    try
                                    {
                                        for (int d = 0; d < header.DevicesCount; d++)
                                        {
                                            // The per-device window holds its start point and
                                            // ends before its end point, as the row range does.
                                            bool beforeEnd = EndPoints == null || row < EndPoints[d];
                                            bool fromStart = StartPoints == null || row >= StartPoints[d];

                                            bool inWindow = beforeEnd && fromStart;

                                            IDataList dataList =
                                                fileListClass.GetDataList(header.DeviceDescriptions[d].DeviceName);

                                            // Outside its window, or past the end of its list, a
                                            // device's cells stay empty, but its tab separators
                                            // are still written so later columns do not shift.
                                            bool writeValues = row < dataList.Count && inWindow;
                                            if (writeValues)
                                            {
                                                // Both branches format to three decimals; values of
                                                // 10000 or more are cast to double first.
                                                if (dataList[row].CurrentTime < 10000)
                                                {

                                                    sbLine.Append(string.Format("{0:F3}", dataList[row].CurrentTime));
                                                }
                                                else
                                                {
                                                    sbLine.Append(string.Format("{0:F3}", (double)dataList[row].CurrentTime));
                                                }
                                            }

                                            sbLine.Append("\t");

                                            // Sensor values are read from index 1 to SensorCount;
                                            // index 0 is read only for the extra column below.
                                            for (int sensor = 1; sensor <= dataList.Description.SensorCount; sensor++)
                                            {
                                                if (writeValues)
                                                {
                                                    sbLine.Append(string.Format("{0:F3}",
                                                        dataList.GetValueForDisplay(row, sensor, false)));
                                                }

                                                sbLine.Append("\t");
                                            }

                                            if (dataList.Description.SensorCount != 1 &&
                                                !fileListClass.Settings.IsPressurePresent)
                                            {
                                                if (writeValues)
                                                {
                                                    sbLine.Append(string.Format("{0:F3}",
                                                        dataList.GetValueForDisplay(row, 0, false)));
                                                }

                                                sbLine.Append("\t");
                                            }
                                        }

                                        if (fileListClass.Settings.Acceleration && fileListClass.AccValues != null &&
                                            fileListClass.AccValues.Count > 0)
                                        {

                                            // Without AccStartIndex, the acceleration sample has
                                            // the same index as the row.
                                            long lineAcc = row;

                                            void UpdateLineValues(long lineAcc)
                                            {
                                                if (fileListClass.AccValues[lineAcc].time < 10000)
                                                {

                                                    sbLine.Append(string.Format("{0:F3}",
                                                        fileListClass.AccValues[lineAcc].time));
                                                }
                                                else
                                                {
                                                    sbLine.Append(string.Format("{0:F3}",
                                                        (double)fileListClass.AccValues[lineAcc].time));
                                                }

                                                sbLine.Append("\t")
                                                    .Append(string.Format("{0:F3}",
                                                        fileListClass.AccValues[lineAcc].mAX))
                                                    .Append("\t")
                                                    .Append(string.Format("{0:F3}",
                                                        fileListClass.AccValues[lineAcc].mAY))
                                                    .Append("\t")
                                                    .Append(string.Format("{0:F3}",
                                                        fileListClass.AccValues[lineAcc].mAZ))
                                                    .Append("\t");
                                            }
                                            
                                            if (AccStartIndex != -1)
                                            {
                                                // Maps the first written row to AccStartIndex + 1;
                                                // for example, AccStartIndex 50, start 200 and row
                                                // 203 give sample 54, which is written only while it
                                                // does not exceed AccStopIndex.
                                                lineAcc = AccStartIndex + 1 + (row - start);
                                                if (lineAcc <= AccStopIndex)
                                                {
                                                    UpdateLineValues(lineAcc);
                                                }
                                            }
                                            else
                                            {
                                                // Rows beyond the acceleration list get no
                                                // acceleration cells at all, not empty placeholders.
                                                if (fileListClass.AccValues.Count > row)
                                                {
                                                    UpdateLineValues(lineAcc);
                                                }
                                            }
                                        }

                                        // Each line keeps the trailing tab from its last cell.
                                        bufferLines[row - startIndex] = sbLine.ToString();
                                    }
                                    catch (Exception err)
                                    {
                                        // A failing row, such as one whose device index is beyond
                                        // StartPoints or EndPoints, is logged and leaves its slot
                                        // null. string.Join writes a null slot as an empty line,
                                        // and the other rows still complete.
                                        Utility.WriteDebugLog("WriteBuffer error: ", err);
                                    }
                                });
                            }



                            try
                            {
                                // Для файлов, в которых много линий
                                if (pointsDiffer)
                                {
                                    // Widened to the earliest start point and the latest end point
                                    // so every device window fits; the per-row window checks then
                                    // blank out each device outside its own range.
                                    start = StartPoints.Min();
                                    end = EndPoints.Max();
                                }

                                long count = end - start;
                                // Ranges above one million rows are split so that only 100000 row
                                // strings are held at a time.
                                if (count > 1_000_000)
                                {
                                    // Для файлов, в которых много точек
                                    long countOfParts = count / 100000;
                                    // Example: count 1,250,000 gives countOfParts 12, so j runs
                                    // from 0 to 12; chunks 0 to 11 hold 100000 rows each, and
                                    // chunk 12 holds the remaining 50000, ending exactly at end.
                                    for (int j = 0; j <= countOfParts; j++)
                                    {
                                        if (callback != null)
                                        {
                                            // Progress goes from 0 up to countOfParts inclusive
                                            // and is reported before each chunk is built; the
                                            // single-block path below never calls it.
                                            callback.Invoke(j, countOfParts);
                                        }

                                        bufferLines = new string[j != countOfParts ? 100000 : count % 100000];
                                        long chunkStart = start + j * 100000;
                                        long chunkEnd = start + (j + 1) * 100000;
                                        if (j != countOfParts)
                                        {
                                            BuildBuffer(chunkStart, chunkEnd);
                                        }
                                        else
                                        {
                                            BuildBuffer(chunkStart, end);
                                        }

                                        // Parallel.For has finished once BuildBuffer returns, so
                                        // every slot of the chunk is filled before the join;
                                        // WriteLine adds the line break after the chunk's last
                                        // row.
                                        writer.WriteLine(string.Join("\n", bufferLines));
                                        // Dropping the reference lets the collector reclaim the
                                        // chunk before the next one is allocated.
                                        bufferLines = null;
                                    }
                                }
                                else
                                {
                                    // The whole range is built in a single array here.
                                    bufferLines = new string[end - start];
                                    BuildBuffer(start, end);
                                    writer.WriteLine(string.Join("\n", bufferLines));
                                    bufferLines = null;
                                }
                            }
                            finally
                            {
                                // These flushes and closes run even when building or writing
                                // throws, so the header and any rows already written reach the
                                // file before the exception reaches the outer catch.
                                writer.Flush();
                                buffStream.Flush();
                                fs.Flush();
                                writer.Close();
                                buffStream.Close();
                            }
                        }
                    }
                }

                // After the file is closed, a forced collection with large object heap compaction
                // returns the memory used by the row strings.
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect();
                GC.WaitForPendingFinalizers();

                return true;
            }
            catch (Exception err)
            {
                // Any exception outside the per-row handler, including the no-data case above,
                // ends the export with false; a partly written file may remain on disk.
                Utility.WriteDebugLog("Exception in SaveAscii", err);
                return false;
            }
        }
    }
}
