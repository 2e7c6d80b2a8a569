/*
 * Rewrites the comment stored in a PDO file in place, once per device header, and reports the
 * outcome through events rather than by throwing.
 */
using System;
using System.IO;
using System.Text;


namespace CommonLib.Classes.Files
{
  public class PdoFileWriter
  {
    #region events

    public delegate void FileSavedEventHandler(object sender, FileSavedEventArgs e);

    public delegate void FileSavingErrorEventHandler(object sender, FileSavingErrorEventArgs e);

    /// <summary>
    /// Raised after every device header has been rewritten, carrying the comment as written, after
    /// any truncation.
    /// </summary>
    public event FileSavedEventHandler FileSaved;

    /// <summary>
    /// Raised for an empty path, a missing file or any exception while writing; ChangeComment then
    /// returns false.
    /// </summary>
    public event FileSavingErrorEventHandler FileSavingError;
    #endregion

    #region public and private methods

    public bool ChangeComment(string filename, string comment)
    {
      if (string.IsNullOrEmpty(filename))
      {
        FileSavingError?.Invoke(this, new FileSavingErrorEventArgs(filename, FileKind.Pdo, "Path is empty", null));
        return false;
      }

      filename = filename.Replace("file://", "");
      if (!File.Exists(filename))
      {
        FileSavingError?.Invoke(this, new FileSavingErrorEventArgs(filename, FileKind.Pdo, "File not found", null));
        return false;
      }
      try
      {
        using (var stream = new FileStream(
                path: filename,
                mode: FileMode.Open,
                FileAccess.ReadWrite,
                share: FileShare.ReadWrite,
                4096,
                                 FileOptions.Asynchronous | FileOptions.RandomAccess))
        {
          // The stream is freshly opened at position 0, so the device count is the Int32 at the
          // start of the file.
          var deviceCount = ReadDeviceCount(stream);
          var offset = LibConsts.CommentBaseOffcet;
          byte[] buffer;
          if (string.IsNullOrEmpty(comment))
          {
            buffer = new byte[0];
          }
          else
          {
            // Text is cut to CommentLength characters, and ASCII encoding turns any non-ASCII
            // character into '?'.
            if (comment.Length > LibConsts.CommentLength)
            {
              comment = comment.Substring(0, LibConsts.CommentLength);
            }
            buffer = Encoding.ASCII.GetBytes(comment);
          }


          // Each device header holds its own copy of the comment. With two devices, a 4-byte
          // length and the text go at CommentBaseOffcet and at CommentBaseOffcet plus
          // MainHeaderLength.
          for (int i = 0; i < deviceCount; i++)
          {
            stream.Position = offset + LibConsts.MainHeaderLength * i;
            stream.Write(BitConverter.GetBytes(buffer.Length), 0, 4);
            stream.Write(buffer, 0, buffer.Length);
          }
        }
        FileSaved?.Invoke(this, new FileSavedEventArgs(filename, FileKind.Pdo, "Measurement saved", comment));
        return true;
      }
      catch (Exception e)
      {
        FileSavingError?.Invoke(this, new FileSavingErrorEventArgs(filename, FileKind.Pdo, "File saving error: ", e));
        return false;
      }
    }

    private int ReadDeviceCount(FileStream stream)
    {
      byte[] buffer = new byte[4];
      stream.Read(buffer, 0, 4);
      return BitConverter.ToInt32(buffer, 0);
    }

    #endregion
  }
}
