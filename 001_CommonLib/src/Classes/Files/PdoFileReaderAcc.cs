/*
 * Extends the PDO reader so it also loads an acceleration section that follows the data the base
 * reader consumes. ReadAllFileAccAsync stores the file list and progress callback in fields, then
 * runs the base read to get the offset where acceleration begins. The file is then reopened at
 * that offset. The motion header there supplies the frame time and the sample count. Samples are
 * then read in chunks into the file list's AccValues, and progress is reported after each chunk.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CommonLib.Interfaces;
using static CommonLib.Classes.LibUtilities;

namespace CommonLib.Classes.Files
{
  /// <summary>
  ///  Pdo file reader
  /// </summary>
  public class PdoFileReaderAcc : PdoFileReader
  {
    #region public and private methods

    public async Task<int> ReadAllFileAccAsync(string filename, IFileListClass fileList, bool oldReadingMethod = false, Action<int, int> callback = null)
    {
      _fileList = fileList;
      _callback = callback;
      var offcet = await ReadAsync(filename, _fileList, true, oldReadingMethod, callback);
      // A result below 1 from the base read is returned as is, and no acceleration data is read.
      if (offcet < 1)
      {
        return offcet;
      }
      return await ReadAcceleration(filename, offcet);
    }

    private async Task<int> ReadAcceleration(string filename, int offcet)
    {
      var fileOffset = offcet;
      using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
      {
        try
        {
          stream.Seek(offcet, SeekOrigin.Begin);
          var buffer = new byte[LibConsts.MotionHeaderLength];
          stream.Read(buffer, 0, LibConsts.MotionHeaderLength);
          var cnt = ReadAccelerationHeader(ref buffer);
          if (cnt > 0)
          {
            fileOffset += LibConsts.MotionHeaderLength;
            // Counts above 100,000,000 are rejected with -1 before the sample list is sized.
            if (cnt > 100000000)
            {
              return -1;
            }

            // Each sample is 16 bytes holding four floats, so size is the byte length of the whole
            // sample block.
            await ReadAccelerationData(stream, cnt, fileOffset, cnt * 4 * 4);
          }
        }
        catch (Exception)
        {
          return -1;
        }
      }

      // The returned offset points just past the motion header, not past the samples. It equals
      // the input offset when the count is not positive.
      return fileOffset;
    }

    private int ReadAccelerationHeader(ref byte[] buffer)
    {
      int index = 0;
      var correction = new byte[16];
      // The first 16 bytes are skipped. The frame time is the float at byte 16, and the sample
      // count is the Int32 at byte 20.
      Array.Copy(buffer, 0, correction, 0, 16);
      index += 16;
      Header.MotionTimePerFrame = BitConverter.ToSingle(buffer, index);
      index += 4;
      return BitConverter.ToInt32(buffer, index);
    }

    private Task<int> ReadAccelerationData(FileStream stream, int count, int startPos, int size)
    {
      InitAcceleration(count);
      using (
        BinaryReader reader = new BinaryReader(stream))
      {
        for (int k = 0; k < 1; k++)
        {
          byte[] buffer = null;
          try
          {
            int pos = 0;
            int chunkLength = 80000;
            double chunkSamples = chunkLength / 16;
            if (Convert.ToInt32(chunkSamples) != chunkSamples)
            {
              chunkLength = Convert.ToInt32(chunkSamples);
            }

            // With 80000-byte chunks of 5000 samples, 12000 samples take 3 reads: two full ones,
            // then a last one trimmed to 32000 bytes (2000 samples). An exact multiple of 5000
            // ends with an empty read that adds nothing.
            var reading = count / (int)chunkSamples + 1;
            for (int i = 0; i < reading; i++)
            {
              lock (this)
              {
                stream.Position = startPos + pos;
                if (pos + chunkLength > size)
                {
                  chunkLength = size - pos;
                  chunkSamples = chunkLength / 16;
                }
                buffer = reader.ReadBytes(chunkLength);
                pos += chunkLength;
              }

              ReadData(ref buffer, chunkSamples);
              _callback?.Invoke(i, reading);
            }
          }
          catch (Exception e)
          {
            // Read errors are only logged, and the requested count is still returned.
            Utility.WriteDebugLog(e.Message);
          }
        }
        return Task.FromResult(count);
      }
    }

    private void ReadData(ref byte[] buffer, double count)
    {
      var fileList = _fileList;
      if (fileList == null)
      {
        return;
      }

      for (int i = 0; i < count; i++)
      {
        // The float at offset 0 of each record is passed last, after the floats at 4, 8 and 12.
        fileList.AccValues.Add(new AccelerationValue(
          BitConverter.ToSingle(buffer, i * 16 + 4),
          BitConverter.ToSingle(buffer, i * 16 + 8),
          BitConverter.ToSingle(buffer, i * 16 + 12),
          BitConverter.ToSingle(buffer, i * 16)));
      }
    }

    private void InitAcceleration(int count)
    {
      var fileList = _fileList;
      if (fileList == null)
      {
        return;
      }

      // Clearing first keeps a repeated read from appending to earlier samples.
      fileList.AccValues.Clear();
      fileList.AccValues.Capacity = count;
    }
    #endregion
  }
}
