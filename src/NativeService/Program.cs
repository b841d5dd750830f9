/*
 * Starts the service on the Url of a JSON settings file named by the first argument, or
 * settings.json beside the binary.
 */
using System;
using System.IO;
using System.Threading;

namespace NativeService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.json");
            Settings settings = Settings.Load(path);
            AppHost appHost = new AppHost(settings);
            appHost.Init();
            appHost.Start(settings.Url);
            Console.WriteLine("NativeService listening on " + settings.Url);
            // Start returns at once, so sleeping here keeps the process and its listener alive.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
