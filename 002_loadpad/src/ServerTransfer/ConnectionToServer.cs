/*
 * Runs one client operation against a TLS server: RunClient opens a TCP connection, authenticates
 * the TLS stream, dispatches to an upload, file-list, download or comment-change exchange, and
 * then sends Disconnect. Each exchange is a loop that sends one-byte message codes and reacts to
 * the code that ReadMessage returns. ReadMessage stores the last code in ServerState, and later
 * replies are read differently depending on it. File data travels in frames: a 16-byte header
 * (4-byte ASCII format tag, int32 payload size, uint32 CRC32, uint32 part count) followed by a
 * JSON FileTrance. The static FilesList must be filled by a list request before a download can
 * look up its name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using CommonLib.Classes;
using Force.Crc32;
using loadpad.FilesPagesHelpers;
using loadpad.Helpers;
using Newtonsoft.Json;
using Xamarin.Forms;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace loadpad.ServerTransfer
{
	class ConnectionToServer
	{
		/// <summary>
		/// Keyed by the server's file id. GetFileList replaces it, ReceiveFile reads names from it,
		/// and RunClient clears it when called without an id. Because it is static, every instance
		/// shares it.
		/// </summary>
		public static Dictionary<int, CloudFileInfo> FilesList { get; private set; }
		/// <summary>
		/// Set to true only after the operation, the Disconnect message and the closing of both
		/// streams all succeed. It is what RunClient returns.
		/// </summary>
		public bool IsConnected = false;
		/// <summary>
		/// The last code recorded by ReadMessage. While it equals Success, ReadMessage accepts only
		/// some one-byte replies.
		/// </summary>
		private TypeOfMessage ServerState;
		/// <summary>
		/// Shared by the connect-wait loop in RunClient and the read loop in ReadMessage, and reset
		/// by each before use.
		/// </summary>
		private int count;
		/// <summary>
		/// Filled in RunClient before connecting, then sent after a length prefix in the list,
		/// download, upload and comment-change requests.
		/// </summary>
		private byte[] userArray;

		/// <summary>
		/// Largest chunk of file data per upload frame. A 200000-byte file goes out as chunks of
		/// 80000, 80000 and 40000.
		/// </summary>
		private const int TranferMaxLength = 80000;

		public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
		/// <summary>
		/// FileMode.Open throws if the file is missing. The caller owns and must dispose the
		/// returned stream.
		/// </summary>
		public FileStream ReadFile(string path)
		{
			return new FileStream(path, FileMode.Open);
		}
		private static GlobalSettings Settings => (GlobalSettings)LibGlobalSettings.Settings;

		/// <summary>
		/// Accepts when there are no policy errors. On iOS with the default-certificate setting, it
		/// also accepts when the certificate subject contains sender's string form. For chain
		/// errors it logs each chain status, and every remaining case is rejected.
		/// </summary>
		public bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			if ((int)sslPolicyErrors == 0)
				return true;

			if (App.IsIOS && Settings.UseDefaultSertificate)
			{
				if ( certificate.Subject.IndexOf(sender.ToString()) != -1 )
					return true;
			}

			if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
			{
				var chainStatuses = chain.ChainStatus;
				Console.WriteLine("Certificate error: {0}", sslPolicyErrors);

				foreach (var chainStatus in chainStatuses)
				{
					Console.WriteLine("Certificate status: {0}", chainStatus.Status);
					Console.WriteLine("Certificate info: {0}", chainStatus.StatusInformation);
				}
			}
			return false;
		}
		/// <summary>
		/// id of -1 means no specific file. Failures are shown as toasts instead of being thrown,
		/// so callers only see the returned flag.
		/// </summary>
		public async Task<bool> RunClient(string fileName, TypeOfMessage typeOperation, int id = -1, string comment = null)
		{
			// Keeping the cache when an id is given matters, because the download looks the id's
			// name up in FilesList.
			if (id == -1)
				FilesList?.Clear();

			IsConnected = false;
			try
			{
				using (TcpClient client = new TcpClient())
				{
					userArray = CryptClass.GetCrypt(false, true);

					Console.WriteLine("Client connected.");
					string serverIp = Settings.Server_IP.Trim(' ');
					try
					{
						using (Task t = client.ConnectAsync(serverIp, Settings.Port_id))
						{
							count = 0;
							// Polls the connect task in one-second waits. The check fails once
							// count reaches 5 with the task still pending, which is after the
							// sixth wait, about six seconds.
							while (!t.IsCompleted)
							{
								t.Wait(1000);
								if (count == 5 && !t.IsCompleted)
									throw new Exception("Failed to connect.");

								if (t.IsFaulted)
									t.Start();

								count++;
							}
						}
					}
					catch (Exception e)
					{
						client.Close();
						client.Dispose();
						// The outer catch matches this exact message to show the connection toast.
						throw new Exception("Failed to connect", e);
					}

					// Disposing the SSL stream also closes the network stream. The
					// client-certificate selector offers the first local certificate only when no
					// remote certificate is known yet. Reads and writes time out after 25 seconds.
					var sslStream = new SslStream(client.GetStream(), false, ValidateServerCertificate,
							((sender, targetHost, localCertificates, remoteCertificate, acceptableIssuers) =>
							{
								if (remoteCertificate == null && localCertificates.Count > 0)
									return localCertificates[0];
								return null;
							}))
					{ ReadTimeout = 25000, WriteTimeout = 25000 };

					try
					{
						// The expected host name is a fixed name when the default-certificate
						// setting is on, otherwise the configured address. Only TLS 1.2 is
						// offered, and revocation is not checked.
						string serverName = Settings.UseDefaultSertificate ? "server-pc.example CA" : serverIp;
						await sslStream.AuthenticateAsClientAsync(serverName, null, SslProtocols.Tls12, false);
					}
					catch (Exception)
					{
						// Any handshake failure becomes an AuthenticationException, so the outer
						// catch shows the authentication toast.
						client.Close();
						client.Dispose();
						throw new AuthenticationException();
					}

					// Any other operation type skips the exchange and goes straight to Disconnect.
					switch (typeOperation)
					{
						case TypeOfMessage.StartTransfer:
						{
							await TransferFile(sslStream, fileName);
							break;
						}
						case TypeOfMessage.GetFileList:
						{
							await GetFileList(sslStream);
							break;
						}
						case TypeOfMessage.GETFILE:
						{
							await GetFileFromId(sslStream, id);
							break;
						}
						case TypeOfMessage.CHANGE_HEADER:
						{
							await SetFileHeaderFromName(sslStream, fileName, comment);
							break;
						}
					}
					// The connection is closed only after the Disconnect code is written and a
					// five-second delay has passed.
					await SendDisconnect(sslStream);
					await Task.Yield();
					await Task.Delay(5000);
					sslStream.Close();
					client.Close();
					IsConnected = true;
				}
			}
			catch (Exception e)
			{
				// Authentication errors, then the matched HResult or the wrapped connect message,
				// get their own toasts. An IOException is tracked without a toast, and anything
				// else gets a toast and is tracked. IsConnected stays false in every case.
				if (e is AuthenticationException)
				{
					DependencyService.Get<IMainActivity>().MakeLongToast("Authentication error");
				}
				else if (e.HResult == -2147467259 || e.Message == "Failed to connect")
				{
					DependencyService.Get<IMainActivity>().MakeLongToast("Cannot connect to the server");
				}
				else
				{
					if (!(e is IOException))
						DependencyService.Get<IMainActivity>().MakeLongToast("Server error");

					e.TrackError();
				}
			}

			return IsConnected;
		}
		/// <summary>
		/// Driven by the last reply. Unknown sends GetState, and Disconnect or a zero code sends
		/// Listen. Listen sends the list request with credentials, and ListSuccsess is echoed back
		/// before the list is read. Any other code sends nothing and just reads again.
		/// </summary>
		public async Task GetFileList(SslStream sslStream)
		{
			TypeOfMessage readedCode = TypeOfMessage.Unknown;

			while (true)
			{
				if (readedCode == 0 || readedCode == TypeOfMessage.Disconnect)
				{
					await sslStream.WriteMessageAsync(TypeOfMessage.Listen);
				}
				else if (readedCode == TypeOfMessage.Listen)
				{
					await sslStream.WriteMessageAsync(TypeOfMessage.GetFileList);
					// The prefix is twice the PatientID character count, written as a 4-byte int
					// in machine byte order. For example, 10 characters give 20.
					await sslStream.WriteAsync(BitConverter.GetBytes(LibGlobalSettings.Settings.PatientID.Length * 2));
					await sslStream.WriteAsync(userArray);
				}
				else if (readedCode == TypeOfMessage.ListSuccsess)
				{
					await sslStream.WriteMessageAsync(TypeOfMessage.ListSuccsess);
					break;
				}
				else if (readedCode == TypeOfMessage.Unknown)
				{
					await sslStream.WriteMessageAsync(TypeOfMessage.GetState);
				}
				readedCode = await ReadMessage(sslStream);
				await sslStream.FlushAsync();
			}

			// Only reached after ListSuccsess, because the loop has no other exit. A failed read
			// returns Unknown, which sends GetState again.
			FilesList = await ReadFileList(sslStream);
		}
		private async Task SendDisconnect(SslStream sslStream)
		{
			await sslStream.WriteMessageAsync(TypeOfMessage.Disconnect);
		}
		/// <summary>
		/// Opens with GetState. A Listen reply sends GETFILE with the 4-byte id, and a GETFILE
		/// reply sends Success with credentials and starts receiving. The loop ends when
		/// ReadMessage returns Unknown, which includes read failures.
		/// </summary>
		public async Task GetFileFromId(SslStream sslStream, int id)
		{
			TypeOfMessage readedCode = TypeOfMessage.Unknown;
			await sslStream.WriteMessageAsync(TypeOfMessage.GetState);
			do
			{
				if (readedCode == 0 || readedCode == TypeOfMessage.Disconnect)
				{
					await sslStream.WriteMessageAsync(TypeOfMessage.Listen);
				}
				if (readedCode == TypeOfMessage.Listen)
				{
					await sslStream.WriteMessageAsync(TypeOfMessage.GETFILE);
					await sslStream.WriteAsync(BitConverter.GetBytes(id));
				}
				if (readedCode == TypeOfMessage.GETFILE)
				{
					await sslStream.FlushAsync();
					await sslStream.WriteMessageAsync(TypeOfMessage.Success);
					await sslStream.WriteAsync(BitConverter.GetBytes(LibGlobalSettings.Settings.PatientID.Length * 2));
					await sslStream.WriteAsync(userArray);
					await ReceiveFile(sslStream, id);
					break;
				}
				readedCode = await ReadMessage(sslStream);
			} while (readedCode != TypeOfMessage.Unknown);
		}

		/// <summary>
		/// Follows the same handshake as the download. When the server answers WAIT_TO_CHANGES,
		/// this sends credentials and one unframed JSON FileTrance carrying the file name and the
		/// comment bytes, then sends Success.
		/// </summary>
		public async Task SetFileHeaderFromName(SslStream sslStream, string filename, string comment)
		{
			TypeOfMessage readedCode = TypeOfMessage.Unknown;
			await sslStream.WriteMessageAsync(TypeOfMessage.GetState);
			do
			{
				if (readedCode == 0 || readedCode == TypeOfMessage.Disconnect)
				{
					await sslStream.WriteMessageAsync(TypeOfMessage.Listen);
				}
				if (readedCode == TypeOfMessage.Listen)
				{
					await sslStream.WriteMessageAsync(TypeOfMessage.CHANGE_HEADER);
					await sslStream.FlushAsync();
				}
				if (readedCode == TypeOfMessage.WAIT_TO_CHANGES)
				{
					await sslStream.FlushAsync();
					await sslStream.WriteAsync(BitConverter.GetBytes(LibGlobalSettings.Settings.PatientID.Length * 2));
					await sslStream.WriteAsync(userArray);
					await sslStream.FlushAsync();
					
					var ft = new FileTrance()
					{
						Name = filename[(filename.LastIndexOf('/') + 1)..]
					};

					// A null comment becomes an empty array. ASCII encoding turns non-ASCII
					// characters into '?'.
					var strmArray = Encoding.ASCII.GetBytes(comment ?? "");

					ft.barray = strmArray;
					ft.barraylength = ft.barray.Length;
					ft.Part = -1;

					var jsonFormatter = new DataContractJsonSerializer(typeof(FileTrance));

					using (var outStrm = new MemoryStream())
					{
						jsonFormatter.WriteObject(outStrm, ft);
						var strmArr = outStrm.ToArray();
						await sslStream.WriteAsync(strmArr, 0, strmArr.Length);
						await sslStream.FlushAsync();
					}
					await sslStream.WriteMessageAsync(TypeOfMessage.Success);
					DependencyService.Get<IMainActivity>().MakeLongToast("Uploaded to server");
					break;
				}
				readedCode = await ReadMessage(sslStream);
			} while (readedCode != TypeOfMessage.Unknown);
		}
		
		
		/// <summary>
		/// Reads frames until the part number reaches the header's part count. The local file is
		/// created on part 1, and each payload is appended to it. The open stream is then passed to
		/// IFileWorker.
		/// </summary>
		private async Task ReceiveFile(SslStream sslStream, int id)
		{
			FileStream fileStream = null;
			BinaryWriter writer = null;

			// Throws KeyNotFoundException unless a file list containing id was fetched earlier.
			var fileName = FilesList[id].Name;
			// Drops the last four characters, so a 12-character name keeps 8. Names shorter than
			// four characters make the range throw.
			var nameLength = fileName.Length - 4;
			fileName = fileName[(0)..nameLength];

			ReadFileDataStruct dataStruct;
			do
			{
				dataStruct = await ReadFileData(sslStream);
				// Stops on the -1 marker, and also when the CRC did not match or the format tag
				// was unknown, since FileTransfer stays null then.
				if (!dataStruct.Result || dataStruct.FileTransfer == null)
					break;

				if (dataStruct.FileTransfer.Part == 1)
				{
					try
					{
						var sfile = Utilities.GetFullFileName(fileName);
						fileStream = new FileStream(sfile, FileMode.Create);
						writer = new BinaryWriter(fileStream);
						// Further parts are requested only when the header says there is more than
						// one.
						if (dataStruct.Parts > 1)
							await sslStream.WriteMessageAsync(TypeOfMessage.GETFILE);
					}
					catch (Exception)
					{
						// If the file cannot be created, fileStream stays null and the user sees
						// "No file".
						break;
					}
				}

				if (writer != null && dataStruct.FileTransfer.barray != null)
					writer.Write(dataStruct.FileTransfer.barray);

				// For example, part 2 of 4 reports 50.
				int progress = (int)(dataStruct.FileTransfer.Part / (float)dataStruct.Parts * 100);
				ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(progress));
			} while ((long)dataStruct.Parts > dataStruct.FileTransfer.Part);

			if (fileStream != null)
			{
				// The stream is still open here and is closed only after saving.
				await Xamarin.Forms.DependencyService.Get<IFileWorker>().SaveFileAsync(fileName, fileStream);
				DependencyService.Get<IMainActivity>().MakeLongToast("File downloaded");
				MessagingCenter.Send(this, "DownloadFromServerComplete");
				fileStream?.Close();
				fileStream?.Dispose();
			}
			else
			{
				DependencyService.Get<IMainActivity>().MakeLongToast("No file");
			}

			writer?.Close();
			writer?.Dispose();
		}

		/// <summary>
		/// Reads one frame. The header is collected until 16 bytes are present, then the rest goes
		/// to the payload stream until its length equals the header size. An acknowledgement is
		/// sent, and on a CRC match the payload is deserialized by format tag. Result is true
		/// whenever the loop ends without the -1 marker.
		/// </summary>
		private async Task<ReadFileDataStruct> ReadFileData(SslStream sslStream)
		{
			var result = new ReadFileDataStruct();
			var buffer = new byte[65536];
			var stream = new MemoryStream();
			var jsonFormatter = new DataContractJsonSerializer(typeof(FileTrance));

			using (BinaryWriter writer = new BinaryWriter(stream, new UTF8Encoding(false, true), true))
			{
				var downloadFile = false;
				var headerStream = new MemoryStream();

				using (BinaryWriter writerHeaderStream = new BinaryWriter(headerStream, new UTF8Encoding(false, true), true))
				{
					var headerFt = new MetaFileTrance();
					int byteSize = 0;
					int bytes;

					do
					{
						bytes = await sslStream.ReadAsync(buffer, 0, buffer.Length);

						if (downloadFile)
						{
							writer.Write(buffer, 0, bytes);
						}
						else
						{
							writerHeaderStream.Write(buffer, 0, bytes);
						}

						// A read of exactly four bytes holding -1 ends the frame with Result
						// false.
						if (bytes == 4 && BitConverter.ToInt32(buffer, 0) == -1)
						{
							result.Result = false;
							return result;
						}

						byteSize += bytes;
						byte[] arr;
						// Once at least 16 bytes have arrived, the header is parsed. Bytes past it
						// move into the payload stream, and byteSize counts payload only: a first
						// read of 100 bytes leaves 84.
						if (!downloadFile && byteSize >= 16)
						{
							arr = headerStream.ToArray();
							var strId = Encoding.ASCII.GetString(arr, 0, 4);

							headerStream.Read(headerFt.str, 0, 4);
							headerFt.str = Encoding.ASCII.GetBytes(strId);
							headerFt.sz = BitConverter.ToInt32(arr, 4);
							headerFt.arrayhash = BitConverter.ToUInt32(arr, 8);
							headerFt.parts = BitConverter.ToUInt32(arr, 12);

							result.Parts = headerFt.parts;

							headerStream.Flush();
							headerStream.Position = 0;
							writer.Write(arr, 16, byteSize - 16);
							byteSize -= 16;

							downloadFile = true;
						}

						// The frame is complete only when the payload count equals sz exactly.
						if (byteSize == headerFt.sz)
						{
							arr = stream.ToArray();

							// Computed with the same call TransferFile uses on outgoing frames.
							var crc32 = Crc32Algorithm.ComputeAndWriteToEnd(arr);

							int msginok = 12345;
							// The acknowledgement goes out before the CRC comparison, so it is
							// sent even when the check fails.
							await sslStream.WriteAsync(BitConverter.GetBytes(msginok));

							if (headerFt.arrayhash == crc32)
							{
								// The position is reset so the deserializer reads from the start.
								stream.Position = 0;
								stream.Capacity = (int)stream.Length;

								// "File" payloads use DataContractJsonSerializer, and "F_v1"
								// payloads are ASCII JSON read with Newtonsoft. Any other tag
								// leaves FileTransfer null.
								var format = Encoding.Default.GetString(headerFt.str);
								if (format == "File")
								{
									result.FileTransfer = (FileTrance)jsonFormatter.ReadObject(stream);
								}
								else if (format == "F_v1")
								{
									var readObject = Encoding.ASCII.GetString(stream.ToArray());
									result.FileTransfer = JsonConvert.DeserializeObject<FileTrance>(readObject);
								}
								break;
							}
						}
					} while (bytes != 0);
				}
			}

			result.Result = true;
			return result;
		}


		/// <summary>
		/// First loops on replies until the server answers Success, or FileExists, which shows a
		/// toast and returns. It then sends the file as framed chunks, reading replies between
		/// them, and finally waits for a transfer result.
		/// </summary>
		public async Task TransferFile(SslStream sslStream, string filename)
		{
			try
			{
				OpenFile file = new OpenFile(filename, filename, FileAccess.Read);
				try
				{
					TypeOfMessage message = TypeOfMessage.Unknown;

					FileTrance fileTransferer = new FileTrance()
					{
						Name = filename[(filename.LastIndexOf('/') + 1)..]
					};
					while (true)
					{
						if (message == 0 || message == TypeOfMessage.Disconnect)
						{
							sslStream.WriteMessage(TypeOfMessage.Listen);
						}
						else if (message == TypeOfMessage.Listen)
						{
							sslStream.WriteMessage(TypeOfMessage.StartTransfer);
							sslStream.Write(BitConverter.GetBytes(LibGlobalSettings.Settings.PatientID.Length * 2));
							sslStream.Write(userArray);
						}
						else if (message == TypeOfMessage.Success)
						{
							break;
						}
						else if (message == TypeOfMessage.FileExists)
						{
							DependencyService.Get<IMainActivity>().MakeLongToast("File exists");
							break;
						}
						else if (message == TypeOfMessage.Unknown)
						{
							sslStream.WriteMessage(TypeOfMessage.GetState);
						}
						message = await ReadMessage(sslStream);
					}

					if (message == TypeOfMessage.FileExists)
						return;

					var jsonFormatter = new DataContractJsonSerializer(typeof(FileTrance));

					ushort filepart = 1;

					// Ceiling division: 200000 bytes give (200000 + 79999) / 80000 = 3 parts. An
					// empty file gives 0 parts and a chunk length of 0, so no chunk is sent.
					var metafiletrance = new MetaFileTrance() { parts = (uint)((file.Length + TranferMaxLength - 1) / TranferMaxLength) };
					// Takes the remaining bytes when they fit in one chunk, otherwise the maximum.
					var chunkLength = (file.Length <= TranferMaxLength || file.Length - file.Position <= TranferMaxLength) ? (int)(file.Length - file.Position) : TranferMaxLength;
					
					while (chunkLength > 0)
					{
						fileTransferer.barray = file.binaryFileReader.ReadBytes(chunkLength);
						fileTransferer.barraylength = fileTransferer.barray.Length;
						fileTransferer.Part = filepart;

						// The chunk is serialized with Newtonsoft and sent as ASCII under the
						// "F_v1" tag, which ReadFileData parses the same way.
						var serialisationString = JsonConvert.SerializeObject(fileTransferer);

						byte[] strmArr;
						uint crc32Calc;
						using (var stream = new MemoryStream(Encoding.ASCII.GetBytes(serialisationString)))
						{
							strmArr = stream.ToArray();
							crc32Calc = Crc32Algorithm.ComputeAndWriteToEnd(stream.ToArray());

							metafiletrance.str = Encoding.ASCII.GetBytes("F_v1");
							metafiletrance.sz = strmArr.Length;
							metafiletrance.arrayhash = crc32Calc;

							using MemoryStream headerStrm = new MemoryStream();
							// BinaryWriter writes the tag bytes and then three 4-byte
							// little-endian values, 16 bytes in all.
							using (BinaryWriter writerHeaderStrm = new BinaryWriter(headerStrm, new UTF8Encoding(false, true), true))
							{
								writerHeaderStrm.Write(metafiletrance.str);
								writerHeaderStrm.Write(metafiletrance.sz);
								writerHeaderStrm.Write(metafiletrance.arrayhash);
								writerHeaderStrm.Write(metafiletrance.parts);
								var headerStrarr = headerStrm.ToArray();
								sslStream.Write(headerStrarr, 0, 16);
							}
						}
						sslStream.Write(strmArr, 0, strmArr.Length);
						sslStream.Flush();

						if ((long)metafiletrance.parts == filepart - 1)
						{
							ServerState = TypeOfMessage.NoCommand;
							break;
						}
						// One reply is read after every chunk. After the first chunk a second
						// reply is also read, so an early FileExists or FileTransferred ends the
						// upload.
						message = await ReadMessage(sslStream);

						if (filepart == 1)
						{
							message = await ReadMessage(sslStream);
							if (message == TypeOfMessage.FileExists)
							{
								DependencyService.Get<IMainActivity>().MakeLongToast("File exists");
								break;
							}
							if (message == TypeOfMessage.FileTransferred)
							{
								if (filename.IsPdoFile())
								{
									DependencyService.Get<IMainActivity>().MakeLongToast("Uploaded to server");
								}
								break;
							}
						}

						filepart += 1;
						void progressChanger()
						{
							// The local function captures filepart, so it reports the value at the
							// time the main thread runs it.
							int progress = (int)(filepart / (float)metafiletrance.parts * 100);
							ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(progress));
						}
						Device.BeginInvokeOnMainThread(progressChanger);

						chunkLength = (file.Length <= TranferMaxLength || file.Length - file.Position <= TranferMaxLength) ? (int)(file.Length - file.Position) : TranferMaxLength;
					}
					
					// Keeps reading until FileExists, FileTransferred or Unknown arrives.
					// Disconnect or TransferFailed shows a failure toast and stops.
					if (message != TypeOfMessage.FileExists && message != TypeOfMessage.FileTransferred)
					{
						do
						{
							sslStream.Flush();
							message = await ReadMessage(sslStream);
							
							if (message == TypeOfMessage.Disconnect || message == TypeOfMessage.TransferFailed)
							{
								DependencyService.Get<IMainActivity>().MakeLongToast("Uploading to server failed");
								break;
							}

							switch (message)
							{
								case TypeOfMessage.FileExists:
								{
									DependencyService.Get<IMainActivity>().MakeLongToast("File exists");
									break;
								}

								case TypeOfMessage.FileTransferred:
								{
									if (filename.IsPdoFile())
									{
										DependencyService.Get<IMainActivity>().MakeLongToast("Uploaded to server");
									}
									break;
								}
							}
						}
						while (message != TypeOfMessage.FileExists && message != TypeOfMessage.FileTransferred && message != TypeOfMessage.Unknown);
					}

					count = 0;

					sslStream.Flush();
				}
				finally
				{
					if (file != null)
						file.Dispose();
				}
			}
			catch (Exception e)
			{
				// An inner SocketException with this error code is shown as "File exists" and
				// swallowed. Anything else goes up to RunClient.
				if (e.InnerException is SocketException { ErrorCode: 10058 })
				{
					DependencyService.Get<IMainActivity>().MakeLongToast("File exists");
					return;
				}
				throw;
			}
		}
		/// <summary>
		/// The first read starts with an int32 payload size. Reading continues until the bytes
		/// after that prefix reach the size. The JSON is then deserialized from offset 4, and Names
		/// is mapped to CloudFileInfo by key.
		/// </summary>
		private async Task<Dictionary<int, CloudFileInfo>> ReadFileList(SslStream sslStream)
		{
			var buffer = new byte[2048];

			//< Запись в stream
			JFileListClass header = null;
			using (MemoryStream stream = new MemoryStream())
				using (BinaryWriter writer = new BinaryWriter(stream, new UTF8Encoding(false, true), true))
				{
					int count = 0;
					int size = 0, readSize = 0;
					int bytes;
					do
					{
						try
						{
							bytes = await sslStream.ReadAsync(buffer, 0, buffer.Length);

							if (count == 0)
							{
								size = BitConverter.ToInt32(buffer, 0);
								// Starting at -4 leaves the prefix out of the count. With a size
								// of 500 and a first read of 600 bytes, readSize becomes 596 and
								// reading stops.
								readSize = -4;
							}

							writer.Write(buffer, 0, bytes);

							count++;
							readSize += bytes;

							if (readSize >= size)
								break;
						}
						catch (Exception e)
						{
							// A failed read ends collection, and whatever has arrived is still
							// parsed.
							App.Logger.WriteDebugLog($"Exception in ReadFileList", e);
							break;
						}
					} while (bytes != 0);

					DataContractJsonSerializer jsonFormatter = new DataContractJsonSerializer(typeof(JFileListClass));
					stream.Position = 4;
					header = (JFileListClass)jsonFormatter.ReadObject(stream);
				}
			//< END
			return header.Names.ToDictionary(x => x.Key, x => new CloudFileInfo(x.Value));
		}
		/// <summary>
		/// Reads synchronously and wraps the result in a completed task. Single-byte reads are
		/// message codes, and their handling depends on ServerState. Unknown is the fallback for
		/// read errors, ignored replies and 4-byte signals.
		/// </summary>
		private Task<TypeOfMessage> ReadMessage(SslStream sslStream)
		{
			var buffer = new byte[2048];
			count = 0;
			int bytes;
			do
			{
				try
				{
					bytes = sslStream.Read(buffer, 0, buffer.Length);
				}
				catch (Exception e)
				{
					App.Logger.WriteDebugLog($"Exception in ReadMessage: {e.Message}");
					// Read errors, including the 25-second timeout, come back as Unknown.
					return Task.FromResult(TypeOfMessage.Unknown);
				}

				// While the state is Success, only these codes are returned. StartTransfer maps to
				// Unknown, and other bytes are ignored and reading continues.
				if (ServerState == TypeOfMessage.Success && bytes == 1)
				{
					TypeOfMessage message = (TypeOfMessage)buffer[0];

					Console.WriteLine("Server state:");
					Console.WriteLine(message);

					if (TypeOfMessage.FileTransferred == message || TypeOfMessage.TransferFailed == message ||
						TypeOfMessage.FileExists == message || TypeOfMessage.Disconnect == message)
					{
						ServerState = message;
						return Task.FromResult(message);
					}

					if (TypeOfMessage.StartTransfer == message)
						return Task.FromResult(TypeOfMessage.Unknown);

					if (TypeOfMessage.Success == message)
						return Task.FromResult(message);

				}
				count++;
				// In any other state, every single-byte reply becomes the new state and is
				// returned.
				if (ServerState != TypeOfMessage.Success)
				{
					if (bytes == 1)
					{
						TypeOfMessage message = (TypeOfMessage)buffer[0];
						Console.WriteLine("Server state:");
						Console.WriteLine(message);
						ServerState = message;
						return Task.FromResult(message);
					}
				}
				else if (count == 10)
				{
					break;
				}

				// A 4-byte reply of 12345 or 54321 stops reading and returns Unknown.
				if (bytes == 4)
				{
					var code = BitConverter.ToInt32(buffer, 0);
					if (code == 12345)
					{
						Console.Write("StartToTramsfere");
						break;
					}
					if (code == 54321)
					{
						Console.Write("File Downloaded");
						break;
					}
				}
			} while (bytes != 0);

			return Task.FromResult(TypeOfMessage.Unknown);
		}

		/// <summary>
		/// Result is false only for the -1 marker. FileTransfer is null when the CRC failed or the
		/// tag was unknown. Parts comes from the frame header.
		/// </summary>
		private struct ReadFileDataStruct
		{
			public bool Result;
			public FileTrance FileTransfer;
			public uint Parts;
		}
	}
}
