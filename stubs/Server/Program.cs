// Stand-in for the app's own server: starts the TLS file service and the chart hub from the command line.
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace loadpad.Server
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var server = await OwnServer.StartAsync(ServerOptions.Parse(args));
            Console.WriteLine($"file service on 127.0.0.1:{server.TlsPort}, hub on {server.HubUrl}/chartHub, CA in {server.Options.CaPath}");
            var stop = new TaskCompletionSource();
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); }))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); }))
            {
                await stop.Task;
            }
            await server.StopAsync();
        }
    }

    public class ServerOptions
    {
        public string Folder = "server-data";
        public int TlsPort = 4443;
        public string HubUrl = "http://127.0.0.1:80";
        public string PatientId = "loadpad";
        public string Password = "loadpad";
        public string CaPath;

        // --folder DIR --port N --hub URL --patient ID --password PASS --ca FILE
        public static ServerOptions Parse(string[] args)
        {
            var o = new ServerOptions();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--folder": o.Folder = value; break;
                    case "--port": o.TlsPort = int.Parse(value); break;
                    case "--hub": o.HubUrl = value; break;
                    case "--patient": o.PatientId = value; break;
                    case "--password": o.Password = value; break;
                    case "--ca": o.CaPath = value; break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            return o;
        }
    }
}
