/*
 * Extension methods send a message type over an SslStream as a single byte. OpenFile wraps one
 * FileStream with a binary reader, a binary writer or both, matching the requested access, exposes
 * the stream's length and position, and disposes everything together.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace loadpad.ServerTransfer
{
    public static class StreamExtentions
    {
        /// <summary>
        /// Writes the one-byte code without flushing, so it may stay buffered until a later write
        /// or flush.
        /// </summary>
        public static void WriteMessage(this SslStream stream, TypeOfMessage message)
        {
            stream.WriteByte((Byte)message);
        }

        /// <summary>
        /// Uses the same one-byte encoding as WriteMessage, but flushes after writing so the byte
        /// is pushed out before the task completes.
        /// </summary>
        public async static Task WriteMessageAsync(this SslStream stream, TypeOfMessage message)
        {
            byte[] buffer = new byte[] { (byte)message };
            await stream.WriteAsync(buffer);
            await stream.FlushAsync();
        }
    }

    public class OpenFile : IDisposable
    {
        private readonly FileStream fileStream;
        public BinaryReader binaryFileReader;
        public BinaryWriter binaryFileWriter;
        public OpenFile(string filePath, string filename, FileAccess access = FileAccess.Read)
        {
            // OpenOrCreate creates the file when it is absent; the path opened is filename.
            fileStream = new FileStream(filename, FileMode.OpenOrCreate, access);
            // Only the wrappers that match access are created; the others stay null, which Dispose
            // checks for.
            switch (access)
            {
                case FileAccess.Read:
                    binaryFileReader = new BinaryReader(fileStream);
                    break;
                case FileAccess.Write:
                    binaryFileWriter = new BinaryWriter(fileStream);
                    break;
                case FileAccess.ReadWrite:
                    binaryFileReader = new BinaryReader(fileStream);
                    binaryFileWriter = new BinaryWriter(fileStream);
                    break;
                default:
                    break;
            }
        }

        public long Length
        {
            get
            {
                return fileStream.Length;
            }
        }

        public long Position
        {
            get
            {
                return fileStream.Position;
            }
        }

        /// <summary>
        /// Write-only counterpart to Position; because both wrappers share fileStream, moving it
        /// changes where each reads or writes next.
        /// </summary>
        public long SetPosition
        {
            set
            {
                fileStream.Position = value;
            }
        }

        /// <summary>
        /// The wrappers are disposed before the stream they wrap.
        /// </summary>
        public void Dispose()
        {
            if(binaryFileReader != null)
            {
                binaryFileReader.Dispose();
            }

            if (binaryFileWriter != null)
            {
                binaryFileWriter.Dispose();
            }

            if (fileStream != null)
            {
                fileStream.Dispose();
            }
        }
    }
}
