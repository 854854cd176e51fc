/*
 * Tests for the plugin and service clients, each run against FakeUpdateServer instances that play
 * the main and standby servers, or against DownUrl where nothing listens. The tests check several
 * things: versions come back with whitespace trimmed, and files are requested at paths built from
 * project name, client kind and release type. Failures on the main server fall back to the
 * standby. Text that is not a version, or two dead servers, give an empty string. Project name and
 * release type passed to a call replace the ones given to the constructor.
 */
using System.Text;
using UpdaterRestClients.Clients;
using Xunit;

namespace UpdaterRestClients.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// Paths have no leading slash because Answer adds it; the "Demo" and "release" segments
        /// match the constructor arguments used throughout.
        /// </summary>
        private const string PluginPath = "iiko/Demo/plugin/release/";
        private const string ServicePath = "iiko/Demo/version_control/release/";

        /// <summary>
        /// Kept in the same order as Downloads, so comparing the arrays checks that each service
        /// call got its own file's body.
        /// </summary>
        private static readonly string[] UpdaterFiles =
        {
            "PluginUpdaterService.exe",
            "UpdaterService.exe",
            "PluginUpdaterServicePackages.zip",
            "UpdaterServicePackages.zip",
        };

        [Fact]
        public void PluginGetVersionReadsTrimmedVersionFromMainServer()
        {
            using var main = new FakeUpdateServer().Answer(PluginPath + "version", " 1.2.3.4\n");
            using var standby = new FakeUpdateServer();

            var client = new PluginClient(main.Url, standby.Url, "Demo", "release");

            Assert.Equal("1.2.3.4", client.GetVersion());
            // The main server answered, so the standby must never be asked.
            Assert.Equal(1, main.RequestCount);
            Assert.Equal(0, standby.RequestCount);
        }

        [Fact]
        public void PluginGetVersionDataDownloadsTheVersionArchive()
        {
            using var main = new FakeUpdateServer().Answer(PluginPath + "1.2.3.4.zip", "archive");

            var client = new PluginClient(main.Url, FakeUpdateServer.DownUrl, "Demo", "release");

            Assert.Equal("archive", Encoding.UTF8.GetString(client.GetVersionData("1.2.3.4")));
        }

        [Fact]
        public void ServiceGetVersionReadsUpdaterVersion()
        {
            using var main = new FakeUpdateServer().Answer(ServicePath + "version", "2.0.1\r\n");

            var client = new ServiceClient(main.Url, FakeUpdateServer.DownUrl, "Demo", "release");

            Assert.Equal("2.0.1", client.GetVersion());
        }

        [Fact]
        public void ServiceDownloadsTheFourUpdaterFiles()
        {
            using var main = new FakeUpdateServer();
            foreach (var file in UpdaterFiles)
            {
                main.Answer(ServicePath + file, file);
            }

            var client = new ServiceClient(main.Url, FakeUpdateServer.DownUrl, "Demo", "release");

            Assert.Equal(UpdaterFiles, Downloads(client));
        }

        [Theory]
        [InlineData("plugin")]
        [InlineData("version_control")]
        public void GetVersionAsksStandbyWhenMainAnswers404AndRejectsWhatIsNoVersion(string kind)
        {
            using var main = new FakeUpdateServer();
            using var standby = new FakeUpdateServer().Answer($"iiko/Demo/{kind}/release/version", "3.1.0.7");
            using var noVersion = new FakeUpdateServer().Answer($"iiko/Demo/{kind}/release/version", "not a version");

            Assert.Equal("3.1.0.7", GetVersion(kind, main.Url, standby.Url));
            // The main server has no answers, so each request gets 404, and the client is expected
            // to ask it three times before the standby's version is used.
            Assert.Equal(3, main.RequestCount);
            // The main server answers with text that is not a version and the standby is down, so
            // the result must be an empty string.
            Assert.Equal(string.Empty, GetVersion(kind, noVersion.Url, FakeUpdateServer.DownUrl));
            // Both servers refuse connections, and this also must give an empty string rather than
            // an exception.
            Assert.Equal(string.Empty, GetVersion(kind, FakeUpdateServer.DownUrl, FakeUpdateServer.DownUrl));
        }

        [Fact]
        public void DownloadsAskStandbyWhenMainIsDown()
        {
            // The main server is DownUrl here, so a refused connection, not a 404, must drive the
            // fallback.
            using var standby = new FakeUpdateServer().Answer(PluginPath + "1.0.zip", "standby archive");
            foreach (var file in UpdaterFiles)
            {
                standby.Answer(ServicePath + file, file);
            }

            var pluginClient = new PluginClient(FakeUpdateServer.DownUrl, standby.Url, "Demo", "release");
            var serviceClient = new ServiceClient(FakeUpdateServer.DownUrl, standby.Url, "Demo", "release");

            Assert.Equal("standby archive", Encoding.UTF8.GetString(pluginClient.GetVersionData("1.0")));
            Assert.Equal(UpdaterFiles, Downloads(serviceClient));
        }

        [Fact]
        public void ProjectNameAndReleaseTypeGivenToACallReachTheirOwnPath()
        {
            using var main = new FakeUpdateServer()
                .Answer("iiko/Other/plugin/beta/1.1.zip", "other archive")
                .Answer("iiko/Other/version_control/beta/version", "2.2");

            // The clients are built for Demo/release but the calls pass Other/beta, and the server
            // only answers the Other/beta paths, so success shows the per-call arguments decide
            // the path.
            var pluginClient = new PluginClient(main.Url, FakeUpdateServer.DownUrl, "Demo", "release");
            var serviceClient = new ServiceClient(main.Url, FakeUpdateServer.DownUrl, "Demo", "release");

            Assert.Equal("other archive", Encoding.UTF8.GetString(pluginClient.GetVersionData("1.1", "Other", "beta")));
            Assert.Equal("2.2", serviceClient.GetVersion("Other", "beta"));
        }

        private static string GetVersion(string kind, string baseUrl, string standbyBaseUrl)
        {
            // The kind string picks the client whose path segment it names: "plugin" gives
            // PluginClient, anything else gives ServiceClient.
            return kind == "plugin"
                ? new PluginClient(baseUrl, standbyBaseUrl, "Demo", "release").GetVersion()
                : new ServiceClient(baseUrl, standbyBaseUrl, "Demo", "release").GetVersion();
        }

        private static string[] Downloads(ServiceClient client)
        {
            // Each download is decoded as UTF-8 in the order of UpdaterFiles.
            return new[]
            {
                Encoding.UTF8.GetString(client.GetPluginUpdaterData()),
                Encoding.UTF8.GetString(client.GetServiceUpdaterData()),
                Encoding.UTF8.GetString(client.GetPluginUpdaterPackagesData()),
                Encoding.UTF8.GetString(client.GetServiceUpdaterPackagesData()),
            };
        }
    }
}
