/*
 * Looks up the latest plugin version and downloads a plugin zip, using paths built from the
 * project name, the release type and, for the zip, the version. Each call tries the primary client
 * and falls back to the standby client, and null arguments take the defaults from the base class.
 * Version lookups go through SafeExecute with retries, while downloads call DownloadData once per
 * server. Errors are logged and returned as an empty string or an empty array instead of being
 * thrown.
 */
using System;
using System.Net;
using RestSharp;
using Serilog;
using UpdaterRestClients.Base;
using UpdaterRestClients.Extensions;
using UpdaterRestClients.Interfaces;

namespace UpdaterRestClients.Clients
{
    public class PluginClient : BaseUpdaterClient, IPluginClient
    {
        /// <summary>
        /// Placeholder {0} takes the project name and {1} the release type, so project "Demo" with
        /// release "stable" gives iiko/Demo/plugin/stable/version.
        /// </summary>
        private const string UriPathForVersion = @"iiko/{0}/plugin/{1}/version";
        private const string UriPathForVersionData = @"iiko/{0}/plugin/{1}/{2}.zip";

        public PluginClient(
            string baseUrl,
            string standbyBaseUrl,
            string projectName,
            string releaseType) : base(baseUrl, standbyBaseUrl, projectName, releaseType)
        {
        }

        public string GetVersion(string projectName = null, string releaseType = null)
        {
            try
            {
                projectName = projectName ?? this.ProjectName;
                releaseType = releaseType ?? this.ReleaseType;

                var restRequest = new RestRequest()
                {
                    Resource = string.Format(UriPathForVersion, projectName, releaseType),
                    Method = Method.Get,
                };

                // A retry count of 2 with 0 seconds' sleep allows up to three immediate attempts.
                // Any final status other than OK then repeats the request on the standby, and the
                // standby's response replaces the primary's.
                var restResponse = this.RestClient.SafeExecute(restRequest, Log.Logger, 2, 0);
                if (restResponse.StatusCode != HttpStatusCode.OK)
                {
                    restResponse = this.StandbyRestClient.SafeExecute(restRequest, Log.Logger, 2, 0);
                }

                if (restResponse.StatusCode != HttpStatusCode.OK)
                {
                    return string.Empty;
                }

                var result = restResponse.Content?.Trim() ?? String.Empty;

                // Only a parseable version passes: "1.2.3" is returned, while "1" or "v1.2" fail
                // Version.TryParse and give an empty string.
                if (Version.TryParse(result, out _))
                {
                    return result;
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while getting the plugin version: {ErrorMessage}", ex.Message);
                return string.Empty;
            }
        }

        public byte[] GetVersionData(string version, string projectName = null, string releaseType = null)
        {
            try
            {
                projectName = projectName ?? this.ProjectName;
                releaseType = releaseType ?? this.ReleaseType;

                var restRequest = new RestRequest()
                {
                    Resource = string.Format(UriPathForVersionData, projectName, releaseType, version),
                    Method = Method.Get,
                };

                var response = this.RestClient.DownloadData(restRequest);

                // Only null switches servers. An empty array from the primary is returned as is,
                // and an exception skips the standby and goes straight to the catch.
                if (response == null)
                {
                    response = this.StandbyRestClient.DownloadData(restRequest);
                }

                return response;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while getting the plugin version data: {ErrorMessage}", ex.Message);
                return new byte[0];
            }
        }
    }
}
