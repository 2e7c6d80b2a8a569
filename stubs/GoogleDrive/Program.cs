// Stand-in for Google's servers: starts the local Drive v3 and OAuth replacement (see DriveServer).
using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace GoogleDrive
{
    public static class Program
    {
        // Options: --folder PATH (where the files are kept), --urls http://127.0.0.1:PORT (port 0 picks a free one).
        public static void Main(string[] args)
        {
            var config = new ConfigurationBuilder().AddCommandLine(args).Build();
            var folder = config["folder"] ?? "drive-data";
            var app = DriveServer.Create(folder, config["urls"] ?? "http://127.0.0.1:5080");
            app.Start();
            Console.WriteLine("Google Drive replacement listening on " + app.Urls.First() + "/, files in " + System.IO.Path.GetFullPath(folder));
            app.WaitForShutdown();
        }
    }
}
