/*
 * Contract for reading a plugin's version string and downloading the plugin zip for a given
 * version.
 */
namespace UpdaterRestClients.Interfaces
{
    public interface IPluginClient
    {
        string GetVersion(string projectName = null, string releaseType = null);
        byte[] GetVersionData(string version, string projectName = null, string releaseType = null);
    }
}
