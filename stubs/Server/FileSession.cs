// Stand-in for the app's own server: one TLS session of the file service that the app's ConnectionToServer talks to.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CommonLib.Classes.Files;
using Force.Crc32;

namespace loadpad.Server
{
    internal sealed class FileSession
    {
        private const byte NoCommand = 0, Listen = 51, Disconnect = 52, Success = 77, ListSuccess = 78, StartTransfer = 88,
            FileTransferred = 123, TransferFailed = 124, FileExists = 127, GetState = 200, GetFileList = 201, GetFile = 202,
            ChangeHeader = 213, WaitToChanges = 214;
        private const int Ack = 12345;
        private const int PartLength = 80000;
        // The app tells codes, ints and headers apart by the length of each read, so two writes in a row
        // are kept apart by a pause.
        private const int Pause = 200;

        private readonly SslStream ssl;
        private readonly OwnServer server;
        private readonly List<byte> input = new List<byte>();
        private bool wrote;

        private FileSession(SslStream ssl, OwnServer server)
        {
            this.ssl = ssl;
            this.server = server;
        }

        public static async Task RunAsync(TcpClient client, OwnServer server)
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream()))
            {
                try
                {
                    await ssl.AuthenticateAsServerAsync(server.Certificate);
                    await new FileSession(ssl, server).ServeAsync();
                }
                catch (Exception e)
                {
                    Console.WriteLine("file service: " + e.Message);
                }
            }
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                switch (await ReadByteAsync())
                {
                    case GetState:
                        await WriteAsync(NoCommand);
                        break;
                    case Listen:
                        await WriteAsync(Listen);
                        break;
                    case StartTransfer:
                        if (!await UploadAsync())
                        {
                            return;
                        }
                        break;
                    case GetFileList:
                        if (!await ListAsync())
                        {
                            return;
                        }
                        break;
                    case GetFile:
                        await DownloadAsync();
                        break;
                    case ChangeHeader:
                        if (!await ChangeCommentAsync())
                        {
                            return;
                        }
                        break;
                    case Disconnect:
                        return;
                }
            }
        }

        // Parts of "F_v1" | size | CRC | part count, then Newtonsoft JSON with the bytes in base64.
        private async Task<bool> UploadAsync()
        {
            if (!await ReadCredentialAsync())
            {
                await WriteAsync(Disconnect);
                return false;
            }
            await WriteAsync(Success);
            var data = new MemoryStream();
            string name = null;
            while (true)
            {
                byte[] header = await ReadAsync(16);
                byte[] json = await ReadAsync(BitConverter.ToInt32(header, 4));
                if (Crc32Algorithm.Compute(json, 0, json.Length - 4) != BitConverter.ToUInt32(header, 8))
                {
                    await WriteAsync(TransferFailed);
                    return false;
                }
                uint parts = BitConverter.ToUInt32(header, 12);
                int part;
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    part = doc.RootElement.GetProperty("Part").GetInt32();
                    name ??= doc.RootElement.GetProperty("Name").GetString();
                    data.Write(doc.RootElement.GetProperty("barray").GetBytesFromBase64());
                }
                await WriteIntAsync(Ack);
                if (part == 1 && File.Exists(server.FilePath(name)))
                {
                    await WriteAsync(FileExists);
                    return true;
                }
                if (part >= parts)
                {
                    File.WriteAllBytes(server.FilePath(name), data.ToArray());
                    await WriteAsync(FileTransferred);
                    return true;
                }
                if (part == 1)
                {
                    // Any code but 123 and 127 tells the app to send the next part.
                    await WriteAsync(StartTransfer);
                }
            }
        }

        // {"Names":[{"Key":id,"Value":name}]} as DataContractJsonSerializer writes a Dictionary<int, string>.
        private async Task<bool> ListAsync()
        {
            if (!await ReadCredentialAsync())
            {
                await WriteAsync(Disconnect);
                return false;
            }
            await WriteAsync(ListSuccess);
            await ReadByteAsync();
            var names = Names().Select(n => new { Key = FileId(n), Value = n });
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(new { Names = names });
            await WriteIntAsync(json.Length);
            await WriteAsync(json);
            return true;
        }

        private async Task DownloadAsync()
        {
            int id = await ReadIntAsync();
            await WriteAsync(GetFile);
            await ReadByteAsync();
            bool ok = await ReadCredentialAsync();
            string name = ok ? Names().FirstOrDefault(n => FileId(n) == id) : null;
            if (name == null)
            {
                await WriteIntAsync(-1);
                return;
            }
            byte[] data = File.ReadAllBytes(server.FilePath(name));
            int parts = Math.Max(1, (data.Length + PartLength - 1) / PartLength);
            for (int part = 1; part <= parts; part++)
            {
                int offset = (part - 1) * PartLength;
                int length = Math.Min(PartLength, data.Length - offset);
                byte[] json = JsonSerializer.SerializeToUtf8Bytes(new { Name = name, Part = part, barray = data[offset..(offset + length)], barraylength = length });
                var header = new MemoryStream();
                header.Write(Encoding.ASCII.GetBytes("F_v1"));
                header.Write(BitConverter.GetBytes(json.Length));
                header.Write(BitConverter.GetBytes(Crc32Algorithm.Compute(json, 0, json.Length - 4)));
                header.Write(BitConverter.GetBytes(parts));
                await WriteAsync(header.ToArray());
                await WriteAsync(json);
                await ReadIntAsync();
                if (part == 1 && parts > 1)
                {
                    await ReadByteAsync();
                }
            }
        }

        // The credential, then DataContract JSON {"Name":..,"Part":-1,"barray":[ASCII bytes],..} and Success.
        private async Task<bool> ChangeCommentAsync()
        {
            await WriteAsync(WaitToChanges);
            if (!await ReadCredentialAsync())
            {
                return false;
            }
            byte[] json;
            while (true)
            {
                var reader = new Utf8JsonReader(input.ToArray(), false, default);
                if (reader.Read() && reader.TrySkip())
                {
                    json = Take((int)reader.BytesConsumed);
                    break;
                }
                await FillAsync();
            }
            await ReadByteAsync();
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                string path = server.FilePath(doc.RootElement.GetProperty("Name").GetString());
                byte[] comment = doc.RootElement.GetProperty("barray").EnumerateArray().Select(e => e.GetByte()).ToArray();
                if (File.Exists(path))
                {
                    new PdoFileWriter().ChangeComment(path, Encoding.ASCII.GetString(comment));
                }
            }
            return true;
        }

        // int32 length of the UTF-16 patient ID, the ID, then the rest of the blob (see Credential).
        private async Task<bool> ReadCredentialAsync()
        {
            int idLength = await ReadIntAsync();
            if (idLength < 0 || idLength > 4096)
            {
                return false;
            }
            byte[] id = await ReadAsync(idLength);
            if (input.Count == 0)
            {
                await FillAsync();
            }
            byte[] tail = Take(Math.Min(Credential.TailLength(server.Options), input.Count));
            return Credential.Check(id, tail, server.Options, false);
        }

        private IEnumerable<string> Names() => Directory.GetFiles(server.FilesFolder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal);

        private static int FileId(string name) => BitConverter.ToInt32(SHA256.HashData(Encoding.UTF8.GetBytes(name))) & int.MaxValue;

        private async Task FillAsync()
        {
            var buffer = new byte[65536];
            int count = await ssl.ReadAsync(buffer);
            if (count == 0)
            {
                throw new EndOfStreamException("the app closed the connection");
            }
            input.AddRange(new ArraySegment<byte>(buffer, 0, count));
        }

        private async Task<byte[]> ReadAsync(int count)
        {
            while (input.Count < count)
            {
                await FillAsync();
            }
            return Take(count);
        }

        private byte[] Take(int count)
        {
            byte[] bytes = input.GetRange(0, count).ToArray();
            input.RemoveRange(0, count);
            wrote = false;
            return bytes;
        }

        private async Task<byte> ReadByteAsync() => (await ReadAsync(1))[0];

        private async Task<int> ReadIntAsync() => BitConverter.ToInt32(await ReadAsync(4));

        private async Task WriteAsync(byte[] bytes)
        {
            if (wrote)
            {
                await Task.Delay(Pause);
            }
            await ssl.WriteAsync(bytes);
            await ssl.FlushAsync();
            wrote = true;
        }

        private Task WriteAsync(byte code) => WriteAsync(new[] { code });

        private Task WriteIntAsync(int value) => WriteAsync(BitConverter.GetBytes(value));
    }
}
