// Stand-in for the phone in a terminal: starts the app and reads typed commands, one a line.
using System;

namespace loadpad.Launcher
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string data = null, devices = null;
            for (int i = 0; i < args.Length; i += 2)
            {
                if (i + 1 >= args.Length || args[i] != "--data" && args[i] != "--devices")
                {
                    Console.Error.WriteLine("usage: loadpad.Launcher [--data DIR] [--devices FILE]");
                    return 2;
                }
                if (args[i] == "--data")
                {
                    data = args[i + 1];
                }
                else
                {
                    devices = args[i + 1];
                }
            }
            // The screen goes to standard output; what the app writes to the console goes to standard error.
            var screen = Console.Out;
            Console.SetOut(Console.Error);
            var launcher = new AppLauncher(data, devices);
            screen.Write(launcher.Start());
            screen.Flush();
            string line;
            while (!launcher.Stopped && (line = Console.In.ReadLine()) != null)
            {
                screen.Write("> " + line + "\n" + launcher.Execute(line));
                screen.Flush();
            }
            launcher.Stop();
            // The app's process ends with it, threads that it started included.
            Android.StandIn.Phone.Exit();
            return 0;
        }
    }
}
