// Stand-in for Google's Drive v3 and OAuth 2.0 endpoints: files, ids and tokens kept in a folder on this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GoogleDrive
{
    public class DriveFile
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string MimeType { get; set; }

        public List<string> Parents { get; set; }

        public string Description { get; set; }

        public long Size { get; set; }

        public DateTime CreatedTime { get; set; }

        public DateTime ModifiedTime { get; set; }
    }

    public class DriveState
    {
        public string RootId { get; set; }

        public List<DriveFile> Files { get; set; } = new List<DriveFile>();

        // refresh token -> client id
        public Dictionary<string, string> RefreshTokens { get; set; } = new Dictionary<string, string>();
    }

    public class DriveServer
    {
        private const string FolderType = "application/vnd.google-apps.folder";
        private const string DefaultFileFields = "kind,id,name,mimeType";
        private const string DefaultListFields = "kind,nextPageToken,incompleteSearch,files(kind,id,name,mimeType)";
        private static readonly JsonSerializerOptions Web = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        private readonly object gate = new object();
        private readonly string folder;
        private readonly DriveState state;
        /// <summary>
        /// Access tokens, authorization codes and upload sessions are kept only in memory, so a
        /// restart loses them. Google keeps issued tokens valid until they expire and keeps
        /// resumable sessions for about a week.
        /// </summary>
        private readonly Dictionary<string, DateTime> accessTokens = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, (string Client, string Redirect, string Scope, DateTime Until)> codes = new Dictionary<string, (string, string, string, DateTime)>();
        private readonly Dictionary<string, (DriveFile File, string Fields, long? Total)> uploads = new Dictionary<string, (DriveFile, string, long?)>();

        private DriveServer(string folder)
        {
            this.folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(Path.Combine(this.folder, "files"));
            Directory.CreateDirectory(Path.Combine(this.folder, "uploads"));
            var statePath = Path.Combine(this.folder, "drive.json");
            state = File.Exists(statePath) ? JsonSerializer.Deserialize<DriveState>(File.ReadAllText(statePath)) : new DriveState { RootId = NewId() };
        }

        // The server on url ("http://127.0.0.1:0" picks a free port; app.Urls holds the one taken once started).
        public static WebApplication Create(string folder, string url)
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls(url);
            builder.Services.AddRequestDecompression();
            var app = builder.Build();
            app.UseRequestDecompression();
            new DriveServer(folder).Map(app);
            return app;
        }

        /// <summary>
        /// Only the routes below are served. Other Drive v3 methods, such as files.update,
        /// files.copy or files.export, have no route here and get 404.
        /// </summary>
        private void Map(WebApplication app)
        {
            app.Use(async (context, next) =>
            {
                var path = context.Request.Path.Value ?? "";
                if ((path.StartsWith("/drive/") || path.StartsWith("/upload/")) && !Authorized(context.Request))
                {
                    context.Response.Headers.WWWAuthenticate = "Bearer realm=\"drive\"";
                    await Error(401, "authError", "Request had invalid authentication credentials.").ExecuteAsync(context);
                    return;
                }
                await next();
            });
            app.MapGet("/o/oauth2/v2/auth", (HttpRequest request) => Authorize(request));
            app.MapPost("/oauth2/v4/token", (HttpRequest request) => Token(request));
            app.MapGet("/drive/v3/files", (HttpRequest request) => List(request));
            app.MapPost("/drive/v3/files", (HttpRequest request) => Create(request));
            app.MapGet("/drive/v3/files/{id}", (HttpRequest request, string id) => Get(request, id));
            app.MapDelete("/drive/v3/files/{id}", (string id) => Delete(id));
            app.MapPost("/upload/drive/v3/files", (HttpRequest request, HttpResponse response) => StartUpload(request, response));
            app.MapPut("/upload/drive/v3/files", (HttpRequest request, HttpResponse response) => PutChunk(request, response));
        }

        // Signs the one user in at once: back to the redirect URI with a code.
        private IResult Authorize(HttpRequest request)
        {
            string client = request.Query["client_id"], redirect = request.Query["redirect_uri"], from = request.Query["state"];
            // No consent is asked, and redirect_uri is taken as given without being matched
            // against a registered list. Google rejects unregistered redirect URIs with
            // redirect_uri_mismatch.
            if (string.IsNullOrEmpty(client) || string.IsNullOrEmpty(redirect))
            {
                return Results.BadRequest("client_id and redirect_uri are required");
            }
            // Only response_type=code is granted. Google also accepts response_type=token, which
            // here redirects back with unsupported_response_type.
            var query = "error=unsupported_response_type";
            if (request.Query["response_type"] == "code")
            {
                var code = NewId();
                lock (gate)
                {
                    codes[code] = (client, redirect, request.Query["scope"], DateTime.UtcNow.AddMinutes(10));
                }
                query = "code=" + code + "&scope=" + Uri.EscapeDataString(request.Query["scope"].ToString());
            }
            if (from != null)
            {
                query += "&state=" + Uri.EscapeDataString(from);
            }
            return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + query);
        }

        private async Task<IResult> Token(HttpRequest request)
        {
            var form = await request.ReadFormAsync();
            string grant = form["grant_type"], client = form["client_id"];
            lock (gate)
            {
                if (grant == "authorization_code")
                {
                    if (!codes.Remove(form["code"].ToString(), out var code) || code.Until < DateTime.UtcNow || code.Client != client || code.Redirect != form["redirect_uri"])
                    {
                        return TokenError("invalid_grant", "Malformed auth code, or a client or redirect_uri that does not match it.");
                    }
                    var refresh = NewId();
                    state.RefreshTokens[refresh] = client;
                    Save();
                    return Results.Json(new { access_token = NewAccessToken(), expires_in = 3599, refresh_token = refresh, scope = code.Scope, token_type = "Bearer" });
                }
                if (grant == "refresh_token")
                {
                    if (!state.RefreshTokens.TryGetValue(form["refresh_token"].ToString(), out var owner) || owner != client)
                    {
                        return TokenError("invalid_grant", "Token has been expired or revoked.");
                    }
                    return Results.Json(new { access_token = NewAccessToken(), expires_in = 3599, token_type = "Bearer" });
                }
                return TokenError("unsupported_grant_type", "Invalid grant_type: " + grant);
            }
        }

        private IResult List(HttpRequest request)
        {
            // Search queries in q are refused with 400, while Drive filters the list by them.
            if (!string.IsNullOrEmpty(request.Query["q"]))
            {
                return Error(400, "invalidParameter", "The q parameter is not served by this replacement.");
            }
            // pageToken is a plain numeric offset into the stored order, unlike Drive's opaque
            // token, so any non-negative number is accepted as a token.
            int size = 100, start = 0;
            if ((request.Query.ContainsKey("pageSize") && (!int.TryParse(request.Query["pageSize"], out size) || size < 1 || size > 1000))
                || (request.Query.ContainsKey("pageToken") && (!int.TryParse(request.Query["pageToken"], out start) || start < 0)))
            {
                return Error(400, "invalidParameter", "Invalid pageSize or pageToken.");
            }
            lock (gate)
            {
                var page = state.Files.Skip(start).Take(size).Select(f => (JsonNode)ToJson(f)).ToArray();
                var list = new JsonObject { ["kind"] = "drive#fileList", ["incompleteSearch"] = false, ["files"] = new JsonArray(page) };
                if (start + size < state.Files.Count)
                {
                    list["nextPageToken"] = (start + size).ToString();
                }
                return Results.Json(Select(list, Fields(request) ?? DefaultListFields));
            }
        }

        // Metadata only: a folder, or an empty file.
        private async Task<IResult> Create(HttpRequest request)
        {
            var file = await ReadMetadata(request);
            lock (gate)
            {
                var error = Prepare(file, null);
                if (error != null)
                {
                    return error;
                }
                if (file.MimeType != FolderType)
                {
                    File.Create(BlobPath(file.Id)).Dispose();
                }
                state.Files.Add(file);
                Save();
                return Results.Json(Select(ToJson(file), Fields(request) ?? DefaultFileFields));
            }
        }

        private IResult Get(HttpRequest request, string id)
        {
            DriveFile file;
            lock (gate)
            {
                file = state.Files.Find(f => f.Id == id);
            }
            if (file == null)
            {
                return Error(404, "notFound", "File not found: " + id + ".");
            }
            if (request.Query["alt"] != "media")
            {
                return Results.Json(Select(ToJson(file), Fields(request) ?? DefaultFileFields));
            }
            if (file.MimeType == FolderType)
            {
                return Error(403, "fileNotDownloadable", "Only files with binary content can be downloaded.");
            }
            return Results.File(BlobPath(id), file.MimeType, enableRangeProcessing: true);
        }

        private IResult Delete(string id)
        {
            lock (gate)
            {
                var file = state.Files.Find(f => f.Id == id);
                if (file == null)
                {
                    return Error(404, "notFound", "File not found: " + id + ".");
                }
                Remove(file);
                Save();
            }
            return Results.NoContent();
        }

        // uploadType=resumable: the metadata now, the bytes later through the session URI in Location.
        private async Task<IResult> StartUpload(HttpRequest request, HttpResponse response)
        {
            // Only resumable uploads are served. Drive's uploadType=media and uploadType=multipart
            // get 400 here.
            if (request.Query["uploadType"] != "resumable")
            {
                return Error(400, "badRequest", "Only uploadType=resumable is served by this replacement.");
            }
            var file = await ReadMetadata(request);
            lock (gate)
            {
                var error = Prepare(file, request.Headers["X-Upload-Content-Type"]);
                if (error != null)
                {
                    return error;
                }
                long? total = long.TryParse(request.Headers["X-Upload-Content-Length"], out var length) ? length : null;
                var session = NewId();
                uploads[session] = (file, Fields(request), total);
                File.Create(UploadPath(session)).Dispose();
                response.Headers.Location = request.Scheme + "://" + request.Host + "/upload/drive/v3/files?uploadType=resumable&upload_id=" + session;
                return Results.Ok();
            }
        }

        // Content-Range: "bytes FIRST-LAST/TOTAL", "bytes FIRST-LAST/*" or "bytes */TOTAL" (a status query).
        private async Task<IResult> PutChunk(HttpRequest request, HttpResponse response)
        {
            var session = request.Query["upload_id"].ToString();
            (DriveFile File, string Fields, long? Total) upload;
            lock (gate)
            {
                if (!uploads.TryGetValue(session, out upload))
                {
                    return Error(404, "notFound", "No upload session " + session + ".");
                }
            }
            var range = Regex.Match(request.Headers.ContentRange.ToString(), @"^bytes (\*|(\d+)-(\d+))/(\*|\d+)$");
            if (!range.Success)
            {
                return Error(400, "badContent", "Missing or malformed Content-Range.");
            }
            if (range.Groups[4].Value != "*")
            {
                upload.Total = long.Parse(range.Groups[4].Value);
            }
            long received;
            using (var stream = new FileStream(UploadPath(session), FileMode.Append))
            {
                // Chunk sizes are not checked, while Drive requires every chunk but the last to be
                // a multiple of 256 KiB.
                if (range.Groups[2].Success)
                {
                    long first = long.Parse(range.Groups[2].Value), last = long.Parse(range.Groups[3].Value);
                    if (first != stream.Length)
                    {
                        return Error(400, "badContent", "The chunk starts at " + first + ", " + stream.Length + " bytes were received.");
                    }
                    await request.Body.CopyToAsync(stream);
                    if (stream.Length != last + 1)
                    {
                        stream.SetLength(first);
                        return Error(400, "badContent", "The chunk length does not match its Content-Range.");
                    }
                }
                received = stream.Length;
            }
            lock (gate)
            {
                if (upload.Total != null && received > upload.Total)
                {
                    return Error(400, "badContent", "More bytes than the total were sent.");
                }
                if (received != upload.Total)
                {
                    uploads[session] = upload;
                    if (received > 0)
                    {
                        response.Headers["Range"] = "bytes=0-" + (received - 1);
                    }
                    return Results.StatusCode(308);
                }
                uploads.Remove(session);
                var file = upload.File;
                file.Size = received;
                file.CreatedTime = file.ModifiedTime = DateTime.UtcNow;
                File.Move(UploadPath(session), BlobPath(file.Id));
                state.Files.Add(file);
                Save();
                return Results.Json(Select(ToJson(file), upload.Fields ?? DefaultFileFields));
            }
        }

        private bool Authorized(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            lock (gate)
            {
                return header.StartsWith("Bearer ") && accessTokens.TryGetValue(header.Substring(7), out var until) && until > DateTime.UtcNow;
            }
        }

        private string NewAccessToken()
        {
            var token = "ya." + NewId();
            accessTokens[token] = DateTime.UtcNow.AddSeconds(3599);
            return token;
        }

        private static async Task<DriveFile> ReadMetadata(HttpRequest request)
        {
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            return string.IsNullOrWhiteSpace(body) ? new DriveFile() : JsonSerializer.Deserialize<DriveFile>(body, Web);
        }

        // Gives a new file its id, defaults and times; its parents must be folders that exist.
        private IResult Prepare(DriveFile file, string uploadType)
        {
            file.Id = NewId();
            file.Name ??= "Untitled";
            file.MimeType ??= string.IsNullOrEmpty(uploadType) ? "application/octet-stream" : uploadType;
            // Several parents are accepted and kept, while Drive v3 refuses a file with more than
            // one parent.
            file.Parents = file.Parents == null || file.Parents.Count == 0 ? new List<string> { "root" } : file.Parents;
            file.Parents = file.Parents.Select(p => p == "root" ? state.RootId : p).ToList();
            var missing = file.Parents.FirstOrDefault(p => p != state.RootId && !state.Files.Exists(f => f.Id == p && f.MimeType == FolderType));
            if (missing != null)
            {
                return Error(404, "notFound", "File not found: " + missing + ".");
            }
            file.CreatedTime = file.ModifiedTime = DateTime.UtcNow;
            return null;
        }

        // A folder goes with everything in it.
        private void Remove(DriveFile file)
        {
            foreach (var child in state.Files.Where(f => f.Parents.Contains(file.Id)).ToList())
            {
                Remove(child);
            }
            state.Files.Remove(file);
            File.Delete(BlobPath(file.Id));
        }

        private static JsonObject ToJson(DriveFile file)
        {
            // trashed is always false, because no route here can move a file to the trash the way
            // Drive's files.update with trashed=true does.
            var json = new JsonObject
            {
                ["kind"] = "drive#file",
                ["id"] = file.Id,
                ["name"] = file.Name,
                ["mimeType"] = file.MimeType,
                ["parents"] = new JsonArray(file.Parents.Select(p => (JsonNode)p).ToArray()),
                ["createdTime"] = file.CreatedTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
                ["modifiedTime"] = file.ModifiedTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
                ["trashed"] = false,
            };
            if (file.Description != null)
            {
                json["description"] = file.Description;
            }
            if (file.MimeType != FolderType)
            {
                json["size"] = file.Size.ToString();
            }
            return json;
        }

        // Keeps what a fields mask such as "nextPageToken, files(id, name)" names.
        private static JsonNode Select(JsonNode node, string fields)
        {
            if (node is JsonArray array)
            {
                return new JsonArray(array.Select(item => Select(item, fields)).ToArray());
            }
            if (fields.Trim() == "*" || node is not JsonObject json)
            {
                return node.DeepClone();
            }
            var result = new JsonObject();
            int depth = 0, start = 0;
            for (int i = 0; i <= fields.Length; i++)
            {
                if (i < fields.Length && (fields[i] != ',' || depth > 0))
                {
                    depth += fields[i] == '(' ? 1 : fields[i] == ')' ? -1 : 0;
                    continue;
                }
                var part = fields.Substring(start, i - start);
                start = i + 1;
                int open = part.IndexOf('(');
                var name = (open < 0 ? part : part.Substring(0, open)).Trim();
                // A name the object lacks is dropped silently, while Drive answers an invalid
                // field selection with 400.
                if (json[name] is JsonNode value)
                {
                    result[name] = open < 0 ? value.DeepClone() : Select(value, part.Substring(open + 1, part.LastIndexOf(')') - open - 1));
                }
            }
            return result;
        }

        private static string Fields(HttpRequest request) => request.Query.ContainsKey("fields") ? request.Query["fields"].ToString() : null;

        private static IResult Error(int code, string reason, string message)
        {
            return Results.Json(new { error = new { code, message, errors = new[] { new { domain = "global", reason, message } } } }, statusCode: code);
        }

        private static IResult TokenError(string error, string description)
        {
            return Results.Json(new { error, error_description = description }, statusCode: 400);
        }

        private static string NewId()
        {
            return "1" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
        }

        private string BlobPath(string id) => Path.Combine(folder, "files", id);

        private string UploadPath(string session) => Path.Combine(folder, "uploads", session);

        private void Save()
        {
            File.WriteAllText(Path.Combine(folder, "drive.json"), JsonSerializer.Serialize(state));
        }
    }
}
