/*
 * Command-line check that takes four arguments and builds a plugin client and a service client
 * from the same main URL, standby URL, project name and release type. It prints the versions they
 * report and the byte size of each file they download. The plugin archive is named after the
 * plugin version just fetched, so GetVersion runs before GetVersionData.
 */
using System;
using Serilog;
using UpdaterRestClients.Clients;

namespace UpdaterCheck
{
    // Usage: UpdaterCheck baseUrl standbyBaseUrl projectName releaseType
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("Usage: UpdaterCheck baseUrl standbyBaseUrl projectName releaseType");
                // Exit code 2 means wrong usage, and 0 is returned once every download has been
                // printed.
                return 2;
            }

            // Set before the clients are built, so anything logged through the static Log goes to
            // the console; CloseAndFlush at the end writes out any events still buffered.
            Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

            var pluginClient = new PluginClient(args[0], args[1], args[2], args[3]);
            var serviceClient = new ServiceClient(args[0], args[1], args[2], args[3]);

            var pluginVersion = pluginClient.GetVersion();
            Console.WriteLine($"Plugin version: {pluginVersion}");
            PrintDownload($"{pluginVersion}.zip", pluginClient.GetVersionData(pluginVersion));

            Console.WriteLine($"Updater version: {serviceClient.GetVersion()}");
            PrintDownload("PluginUpdaterService.exe", serviceClient.GetPluginUpdaterData());
            PrintDownload("UpdaterService.exe", serviceClient.GetServiceUpdaterData());
            PrintDownload("PluginUpdaterServicePackages.zip", serviceClient.GetPluginUpdaterPackagesData());
            PrintDownload("UpdaterServicePackages.zip", serviceClient.GetServiceUpdaterPackagesData());

            Log.CloseAndFlush();
            return 0;
        }

        private static void PrintDownload(string fileName, byte[] data)
        {
            // A null array prints as 0 bytes instead of throwing.
            Console.WriteLine($"{fileName}: {data?.Length ?? 0} bytes");
        }
    }
}
