/*
 * Contract for fetching the updater version and downloading the two updater executables and their
 * package archives. In ServiceClient, null arguments fall back to the configured project name and
 * release type.
 */
namespace UpdaterRestClients.Interfaces
{
    public interface IServiceClient
    {
        byte[] GetPluginUpdaterData(string projectName = null, string releaseType = null);
        byte[] GetPluginUpdaterPackagesData(string projectName = null, string releaseType = null);
        byte[] GetServiceUpdaterData(string projectName = null, string releaseType = null);
        byte[] GetServiceUpdaterPackagesData(string projectName = null, string releaseType = null);
        string GetVersion(string projectName = null, string releaseType = null);
    }
}
