/*
 * Fetches the updater version and downloads the plugin updater and service updater executables and
 * their package zips, all from paths under iiko/{project}/version_control/{release}. Each method
 * fills null arguments from the base-class defaults, asks the primary client, and repeats the
 * request on the standby client when the primary result is unusable. The version call retries
 * through SafeExecute and checks that the text is a valid version. The four download methods call
 * DownloadData without retries. Failures are logged through the static Serilog logger and returned
 * as an empty string or an empty array.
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
    public class ServiceClient : BaseUpdaterClient, IServiceClient
    {
        /// <summary>
        /// With project "Demo" and release "stable" this becomes
        /// iiko/Demo/version_control/stable/version. The four templates below differ only in the
        /// file name.
        /// </summary>
        private const string UriPathForVersion = @"iiko/{0}/version_control/{1}/version";
        private const string UriPathForPluginUpdaterData = @"iiko/{0}/version_control/{1}/PluginUpdaterService.exe";
        private const string UriPathForServiceUpdaterData = @"iiko/{0}/version_control/{1}/UpdaterService.exe";
        private const string UriPathForPluginUpdaterPackagesData = @"iiko/{0}/version_control/{1}/PluginUpdaterServicePackages.zip";
        private const string UriPathForServiceUpdaterPackagesData = @"iiko/{0}/version_control/{1}/UpdaterServicePackages.zip";

        public ServiceClient(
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

                // This makes up to three attempts on the primary with no pause. A final status
                // other than OK sends the same request object to the standby.
                var restResponse = this.RestClient.SafeExecute(restRequest, Log.Logger, 2, 0);
                if (restResponse.StatusCode != HttpStatusCode.OK)
                {
                    restResponse = this.StandbyRestClient.SafeExecute(restRequest, Log.Logger, 2, 0);
                }

                // When the standby was called, only its status is checked here, so a failing
                // primary followed by a failing standby returns an empty string.
                if (restResponse.StatusCode != HttpStatusCode.OK)
                {
                    return string.Empty;
                }

                // Null content becomes empty, and surrounding whitespace such as a trailing
                // newline is trimmed before parsing.
                var result = restResponse.Content?.Trim() ?? String.Empty;

                // Text such as "2.0.1" is returned as is. Anything Version.TryParse rejects,
                // including a single number, yields an empty string.
                if (Version.TryParse(result, out _))
                {
                    return result;
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                // Any exception ends here, including one from the standby call, so callers cannot
                // tell it apart from a missing or invalid version.
                Log.Error(ex, "An error occurred while getting the updater version: {ErrorMessage}", ex.Message);
                return string.Empty;
            }
        }

        public byte[] GetPluginUpdaterData(string projectName = null, string releaseType = null)
        {
            try
            {
                projectName = projectName ?? this.ProjectName;
                releaseType = releaseType ?? this.ReleaseType;

                var restRequest = new RestRequest()
                {
                    Resource = string.Format(UriPathForPluginUpdaterData, projectName, releaseType),
                    Method = Method.Get,
                };

                // DownloadData runs once per server, and the retry policy in SafeExecute does not
                // apply to these downloads.
                var response = this.RestClient.DownloadData(restRequest);

                // Only a null result triggers the standby; an empty array from the primary is
                // returned without trying it.
                if (response == null)
                {
                    response = this.StandbyRestClient.DownloadData(restRequest);
                }

                return response;
            }
            catch (Exception ex)
            {
                // An exception from either server returns an empty array, while two null results
                // fall through and return null.
                Log.Error(ex, "An error occurred while getting the plugin updater data: {ErrorMessage}", ex.Message);
                return new byte[0];
            }
        }

        public byte[] GetServiceUpdaterData(string projectName = null, string releaseType = null)
        {
            try
            {
                projectName = projectName ?? this.ProjectName;
                releaseType = releaseType ?? this.ReleaseType;

                var restRequest = new RestRequest()
                {
                    Resource = string.Format(UriPathForServiceUpdaterData, projectName, releaseType),
                    Method = Method.Get,
                };

                // This uses the same primary-then-standby download as GetPluginUpdaterData, here
                // for UpdaterService.exe.
                var response = this.RestClient.DownloadData(restRequest);

                if (response == null)
                {
                    response = this.StandbyRestClient.DownloadData(restRequest);
                }

                return response;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while getting the service updater data: {ErrorMessage}", ex.Message);
                return new byte[0];
            }
        }

        public byte[] GetPluginUpdaterPackagesData(string projectName = null, string releaseType = null)
        {
            try
            {
                projectName = projectName ?? this.ProjectName;
                releaseType = releaseType ?? this.ReleaseType;

                var restRequest = new RestRequest()
                {
                    Resource = string.Format(UriPathForPluginUpdaterPackagesData, projectName, releaseType),
                    Method = Method.Get,
                };

                // Downloads PluginUpdaterServicePackages.zip with the same null-only fallback to
                // the standby.
                var response = this.RestClient.DownloadData(restRequest);

                if (response == null)
                {
                    response = this.StandbyRestClient.DownloadData(restRequest);
                }

                return response;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while getting the plugin updater packages data: {ErrorMessage}", ex.Message);
                return new byte[0];
            }
        }

        public byte[] GetServiceUpdaterPackagesData(string projectName = null, string releaseType = null)
        {
            try
            {
                projectName = projectName ?? this.ProjectName;
                releaseType = releaseType ?? this.ReleaseType;

                var restRequest = new RestRequest()
                {
                    Resource = string.Format(UriPathForServiceUpdaterPackagesData, projectName, releaseType),
                    Method = Method.Get,
                };

                // Downloads UpdaterServicePackages.zip. As with the other downloads, an exception
                // on the primary does not reach the standby.
                var response = this.RestClient.DownloadData(restRequest);

                if (response == null)
                {
                    response = this.StandbyRestClient.DownloadData(restRequest);
                }

                return response;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while getting the service updater packages data: {ErrorMessage}", ex.Message);
                return new byte[0];
            }
        }
    }
}
