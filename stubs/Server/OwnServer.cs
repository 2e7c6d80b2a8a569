// Stand-in for the app's own server: the TLS listener, the hub's web host, the certificates and the storage folders.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace loadpad.Server
{
    public sealed class OwnServer
    {
        private readonly object keepLock = new object();
        private TcpListener listener;
        private WebApplication web;

        public ServerOptions Options { get; private set; }

        public X509Certificate2 Certificate { get; private set; }

        public int TlsPort { get; private set; }

        public string HubUrl { get; private set; }

        public string FilesFolder => Path.Combine(Options.Folder, "files");

        public string HubFolder => Path.Combine(Options.Folder, "hub");

        // Port 0 (TLS) or ":0" in the hub address picks a free port; TlsPort and HubUrl tell which.
        public static async Task<OwnServer> StartAsync(ServerOptions options)
        {
            var server = new OwnServer { Options = options };
            options.CaPath ??= Path.Combine(options.Folder, "ca.crt");
            Directory.CreateDirectory(server.FilesFolder);
            Directory.CreateDirectory(server.HubFolder);
            server.Certificate = MakeCertificate(options.CaPath);

            server.listener = new TcpListener(IPAddress.Loopback, options.TlsPort);
            server.listener.Start();
            server.TlsPort = ((IPEndPoint)server.listener.LocalEndpoint).Port;
            _ = server.AcceptAsync();

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls(options.HubUrl);
            builder.Services.AddSignalR();
            builder.Services.AddSingleton(server);
            server.web = builder.Build();
            server.web.UseWebSockets();
            server.web.MapHub<ChartHub>("/chartHub");
            await server.web.StartAsync();
            server.HubUrl = server.web.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            return server;
        }

        public async Task StopAsync()
        {
            listener.Stop();
            await web.StopAsync();
            await web.DisposeAsync();
        }

        public string FilePath(string name) => Path.Combine(FilesFolder, Path.GetFileName(name));

        // What the hub is sent, one JSON line a call, in hub/<session id>.jsonl.
        public void Keep(int session, object call)
        {
            string line = JsonSerializer.Serialize(call) + "\n";
            lock (keepLock)
            {
                File.AppendAllText(Path.Combine(HubFolder, session + ".jsonl"), line);
            }
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = FileSession.RunAsync(client, this);
            }
        }

        // A server certificate for 127.0.0.1, localhost and the name the app checks when UseDefaultSertificate
        // is on, signed by a CA kept at caPath (its key beside it, caPath + ".key") and made when missing.
        private static X509Certificate2 MakeCertificate(string caPath)
        {
            var now = DateTimeOffset.UtcNow;
            X509Certificate2 ca;
            if (File.Exists(caPath) && File.Exists(caPath + ".key"))
            {
                ca = X509Certificate2.CreateFromPemFile(caPath, caPath + ".key");
            }
            else
            {
                var caKey = RSA.Create(2048);
                var caRequest = new CertificateRequest("CN=loadpad own server CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
                ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(caPath)));
                File.WriteAllText(caPath + ".key", caKey.ExportPkcs8PrivateKeyPem());
                File.WriteAllText(caPath, ca.ExportCertificatePem());
            }

            var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            names.AddDnsName("server-pc.example CA");
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using (var cert = request.Create(ca, now.AddDays(-1), now.AddYears(1), RandomNumberGenerator.GetBytes(8)))
            {
                return cert.CopyWithPrivateKey(key);
            }
        }
    }
}
