/*
 * Builds a primary and a standby RestSharp client with identical options and keeps the default
 * project name and release type. The derived clients send each request to the primary client first
 * and repeat it on the standby when the primary result is unusable.
 */
using System;
using RestSharp;

namespace UpdaterRestClients.Base
{
    public abstract class BaseUpdaterClient
    {
        public RestClient RestClient { get; private set; }
        public RestClient StandbyRestClient { get; private set; }
        public string ProjectName { get; private set; }
        public string ReleaseType { get; private set; }

        protected BaseUpdaterClient(string baseUrl, string standbyBaseUrl, string projectName, string releaseType)
        {
            this.ProjectName = projectName;
            this.ReleaseType = releaseType;

            // This is a process-wide static setting, and it is assigned again each time any
            // derived client is constructed.
            System.Net.ServicePointManager.UseNagleAlgorithm = false;

            // Each request times out after 5 seconds (5000 ms). new Uri throws on a null or
            // malformed URL, which makes construction fail.
            this.RestClient = new RestClient(new RestClientOptions()
            {
                BaseUrl = new Uri(baseUrl),
                MaxTimeout = (int)TimeSpan.FromSeconds(5).TotalMilliseconds,
                FollowRedirects = true,
                MaxRedirects = 2,
                ThrowOnDeserializationError = false,
                Expect100Continue = true,
            });

            this.StandbyRestClient = new RestClient(new RestClientOptions()
            {
                BaseUrl = new Uri(standbyBaseUrl),
                MaxTimeout = (int)TimeSpan.FromSeconds(5).TotalMilliseconds,
                FollowRedirects = true,
                MaxRedirects = 2,
                ThrowOnDeserializationError = false,
                Expect100Continue = true,
            });
        }
    }
}
