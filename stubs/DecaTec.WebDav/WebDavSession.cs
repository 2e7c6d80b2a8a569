// Stand-in for DecaTec.WebDav (not served): WebDAV over HttpClient with Basic authentication.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace DecaTec.WebDav
{
    public class WebDavSessionItem
    {
        public string Name { get; internal set; }

        internal Uri Uri { get; set; }
    }

    public class WebDavSession : IDisposable
    {
        private static readonly XNamespace Dav = "DAV:";
        private readonly HttpClient client = new HttpClient();
        private readonly Uri baseUri;

        // The third argument is accepted as the caller passes it; credentials are always sent up front.
        public WebDavSession(string baseUrl, NetworkCredential credential, bool flag)
        {
            baseUri = new Uri(baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/");
            var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(credential.UserName + ":" + credential.Password));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", token);
        }

        public async Task<bool> ExistsAsync(Uri uri)
        {
            using (var response = await PropFindAsync(uri, "0").ConfigureAwait(false))
                return response.IsSuccessStatusCode;
        }

        public async Task<IList<WebDavSessionItem>> ListAsync(Uri uri, UriKind kind)
        {
            var target = Resolve(uri);
            string text;
            using (var response = await PropFindAsync(target, "1").ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            var self = PathOf(target);
            return XDocument.Parse(text).Descendants(Dav + "response")
                .Select(response => new Uri(target, response.Element(Dav + "href").Value.Trim()))
                .Where(item => PathOf(item) != self)
                .Select(item => new WebDavSessionItem { Uri = item, Name = PathOf(item).Split('/').Last() })
                .ToList();
        }

        public Task<bool> CreateDirectoryAsync(Uri uri)
        {
            return SendAsync(new HttpRequestMessage(new HttpMethod("MKCOL"), Resolve(uri)));
        }

        public Task<bool> UploadFileAsync(Uri uri, Stream stream)
        {
            return SendAsync(new HttpRequestMessage(HttpMethod.Put, Resolve(uri)) { Content = new StreamContent(stream) });
        }

        public async Task<bool> DownloadFileAsync(WebDavSessionItem item, Stream stream)
        {
            using (var response = await client.GetAsync(item.Uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                    return false;
                await response.Content.CopyToAsync(stream).ConfigureAwait(false);
                return true;
            }
        }

        public Task<bool> DeleteAsync(Uri uri)
        {
            return SendAsync(new HttpRequestMessage(HttpMethod.Delete, Resolve(uri)));
        }

        public void Dispose()
        {
            client.Dispose();
        }

        private Uri Resolve(Uri uri)
        {
            return uri.IsAbsoluteUri ? uri : new Uri(baseUri, uri);
        }

        private static string PathOf(Uri uri)
        {
            return Uri.UnescapeDataString(uri.AbsolutePath).TrimEnd('/');
        }

        private Task<HttpResponseMessage> PropFindAsync(Uri uri, string depth)
        {
            var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), Resolve(uri));
            request.Headers.Add("Depth", depth);
            return client.SendAsync(request);
        }

        private async Task<bool> SendAsync(HttpRequestMessage request)
        {
            using (var response = await client.SendAsync(request).ConfigureAwait(false))
                return response.IsSuccessStatusCode;
        }
    }
}

namespace DecaTec.WebDav.WebDavArguments
{
    public static class NamespaceMarker
    {
    }
}
