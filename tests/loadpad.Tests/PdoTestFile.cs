/*
 * Builds a binary recording on disk in four parts: the device count, one fixed-length main header
 * per device, every device's records one device after another, and one fixed-length additional
 * header. Each header is filled in a zeroed byte array through a second BinaryWriter that seeks to
 * fixed offsets, so fields left unwritten stay zero and the header always has the library's
 * length. Device describes one insole, and its Force method gives the data that tests compare a
 * read-back file against.
 */
using System.IO;
using System.Text;
using CommonLib.Classes;

namespace loadpad.Tests
{
    /// <summary>
    /// Writes a .pdo in the layout that CommonLib's reader reads, for tests that need a file of
    /// known content.
    /// </summary>
    public static class PdoTestFile
    {
        public class Device
        {
            public string Name;
            public int Sensors;
            public int Records;
            /// <summary>
            /// Milliseconds per record: Write stores record i at i * TimePerFrame / 1000 seconds,
            /// so at the default of 10 record 200 sits at 2 s.
            /// </summary>
            public float TimePerFrame = 10;

            /// <summary>
            /// Force of sensor j in record i.
            /// </summary>
            public float Force(int i, int j) => (i % 500) + j * 0.25f;
        }

        public static void Write(string path, string comment, float bodyWeight, float threshold, params Device[] devices)
        {
            using var w = new BinaryWriter(File.Create(path));
            w.Write(devices.Length);
            foreach (var d in devices)
            {
                // The MemoryStream wraps this fixed array, so a write past
                // LibConsts.MainHeaderLength throws instead of growing the header.
                var header = new byte[LibConsts.MainHeaderLength];
                var h = new BinaryWriter(new MemoryStream(header));
                h.Write(9);
                h.Write(Encoding.UTF8.GetBytes("test.pdo\0"));
                h.Seek(256, SeekOrigin.Begin);
                h.Write(d.TimePerFrame);
                h.Write(d.Sensors);
                h.Write(d.Records);
                h.Write(d.Name.Length);
                h.Write(Encoding.UTF8.GetBytes(d.Name));
                h.Seek(336, SeekOrigin.Begin);
                h.Write(Encoding.UTF8.GetBytes("FF0000"));
                for (var z = 0; z < 6; z++)
                {
                    h.Seek(368 + z * 64, SeekOrigin.Begin);
                    h.Write(Encoding.UTF8.GetBytes(d.Name + "::Zone" + z));
                }

                h.Seek(800, SeekOrigin.Begin);
                h.Write(comment.Length);
                h.Write(Encoding.ASCII.GetBytes(comment));
                // The comment text follows its 4-byte length at 800, so the next field starts at
                // 804 plus the comment field length, whatever the comment's own length.
                h.Seek(804 + LibConsts.CommentLength, SeekOrigin.Begin);
                h.Write((byte)'L');
                h.Write(50f);
                h.Write(800f);
                h.Write(1);
                w.Write(header);
            }

            foreach (var d in devices)
            {
                for (var i = 0; i < d.Records; i++)
                {
                    // Each record is a time in seconds followed by one float per sensor, (Sensors
                    // + 1) * 4 bytes; RecordingsTests.Patch computes its offsets from this layout.
                    w.Write(i * d.TimePerFrame / 1000f);
                    for (var j = 0; j < d.Sensors; j++)
                    {
                        w.Write(d.Force(i, j));
                    }
                }
            }

            var add = new byte[LibConsts.AdditionalHeaderLength];
            var a = new BinaryWriter(new MemoryStream(add));
            a.Write(Encoding.ASCII.GetBytes("ADDITIONAL_DATA_"));
            a.Write(1);
            a.Write(bodyWeight);
            a.Write(threshold);
            a.Write(Encoding.ASCII.GetBytes("10:20:30:40"));
            a.Seek(328, SeekOrigin.Begin);
            a.Write(10f);
            a.Write(2000f);
            a.Seek(464 + 4 * devices.Length, SeekOrigin.Begin);
            a.Write(200f);
            w.Write(add);
        }
    }
}
