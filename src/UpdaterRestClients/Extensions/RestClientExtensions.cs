/*
 * Adds logged, retrying execution to RestSharp clients. SafeExecute wraps Execute in a Polly
 * wait-and-retry policy. Execute runs one request, times it, and turns any exception raised by the
 * request into a RestResponse. ExecuteToLog then writes one log entry per attempt.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Polly;
using RestSharp;
using Serilog;

namespace UpdaterRestClients.Extensions
{
    public static class RestClientExtensions
    {
        /// <summary>
        /// Picks the log level from the response. A null response is an error without details, and
        /// a TaskCanceledException is logged as a timeout. Other exceptions or unsuccessful
        /// responses are logged as errors with the request and response, and success is logged as
        /// information.
        /// </summary>
        private static void ExecuteToLog(
            RestClient client,
            RestRequest request,
            RestResponse response,
            ILogger logger,
            Stopwatch stopwatch)
        {
            try
            {
                var resource = request.Resource;
                // ToDictionary throws on a duplicate parameter name. That exception is caught at
                // the end and logged in place of the request.
                var requestParameters = request.Parameters?
                                            .Where(i=> i.Type == ParameterType.GetOrPost)
                                            .ToDictionary(item => item.Name, item => item.Value);
                var requestHeaders = request.Parameters?
                                          .Where(i => i.Type == ParameterType.HttpHeader)
                                          .ToDictionary(item => item.Name, item => item.Value);
                // Serilog destructures these anonymous objects through the {@Request} and
                // {@Response} placeholders. Header values are listed under RequestQueries.
                var logRestRequest = new
                {
                    ConcurrentName = resource,
                    RequestParameters = requestParameters,
                    RequestQueries = requestHeaders,
                };

                var logRestResponse = new
                {
                    ElapsedTime = stopwatch.Elapsed,
                    StatusCode = response?.StatusCode,
                    Content = response?.Content,
                    ErrorMessage = response?.ErrorMessage,
                    ErrorResponseUri = response?.ResponseUri,
                };

                if (response == null)
                {
                    logger?.Error(
                        "{Method} {AbsolutePath} failed.",
                        request.Method,
                        client.BuildUri(request).AbsolutePath);
                }
                else if (response.ErrorException != null || !response.IsSuccessful)
                {
                    // The exact type is compared, so a TaskCanceledException counts as a timeout
                    // but a plain OperationCanceledException goes to the detailed branch.
                    if (response.ErrorException?.GetType() == typeof(TaskCanceledException))
                    {
                        logger.Error(
                            "{Method} {AbsolutePath} failed: Response timed out.",
                            request.Method,
                            client.BuildUri(request).AbsolutePath);
                    }
                    else
                    {
                        logger.Error(
                            response.ErrorException,
                            "{Method} {AbsolutePath} failed.\n{@Request}\n{@Response}",
                            request.Method,
                            client.BuildUri(request).AbsolutePath,
                            logRestRequest,
                            logRestResponse);
                    }
                }
                else
                {
                    // Response is fine
                    logger?.Information(
                        response.ErrorException,
                        "{Method} {AbsolutePath}\n{@Request}\n{@Response}",
                        request.Method,
                        client.BuildUri(request).AbsolutePath,
                        logRestRequest,
                        logRestResponse);
                }
            }
            catch (Exception ex)
            {
                // Logging failures are swallowed here so they do not replace the response that
                // Execute returns.
                logger?.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// A null client or request throws ArgumentNullException. An exception raised by the
        /// request itself becomes a RestResponse with ErrorException and ErrorMessage set and
        /// StatusCode left at 0, which is exactly what the retry policy in SafeExecute checks for.
        /// </summary>
        public static RestResponse Execute(
            this RestClient client,
            RestRequest request,
            ILogger logger)
        {
            if (client == null)
                throw new ArgumentNullException(nameof(client));

            if (request == null)
                throw new ArgumentNullException(nameof(request));

            RestResponse response = null;
            // Start a stopwatch (before we try any requests) so we have a timer to record.
            var stopwatch = Stopwatch.StartNew();

            try
            {
                response = client.Execute(request, CancellationToken.None);
                return response;
            }
            catch (Exception ex)
            {
                response = new RestResponse()
                {
                    ErrorException = ex,
                    ErrorMessage = ex.Message,
                };
                return response;
            }
            finally
            {
                // The finally block runs on both the success path and the catch path, after the
                // response is chosen, so each attempt is logged once with its elapsed time.
                stopwatch.Stop();
                ExecuteToLog(client, request, response, logger, stopwatch);
            }
        }

        /// <summary>
        /// Total attempts are retryCount + 1. The defaults give six attempts one second apart,
        /// while the clients' arguments 2 and 0 give three back-to-back attempts. When all attempts
        /// fail, the last response is returned.
        /// </summary>
        public static RestResponse SafeExecute(
            this RestClient client,
            RestRequest request,
            ILogger logger,
            int retryCount = 5,
            int sleepSeconds = 1)
        {
            if (client == null)
                throw new ArgumentNullException(nameof(client));

            // Retries when no HTTP status was received (StatusCode 0) or when ErrorException is
            // set; any other response ends the loop. onRetry logs the failed attempt's status,
            // wait time, attempt number, URI and content.
            var retryPolicy = Policy
                .HandleResult<RestResponse>(item => item.StatusCode == 0) // (HttpStatusCode)0 = Unknown
                .OrResult(item => item.ErrorException != null)
                .WaitAndRetry(
                    retryCount: retryCount,
                    sleepDurationProvider: item => TimeSpan.FromSeconds(sleepSeconds),
                    onRetry: (restResponse, timeSpan, retryNumber, context) =>
                        logger.Information(
                            "Request failed. " +
                            "HttpStatusCode={StatusCode}. " +
                            "Waiting {TimeSpan} before retrying. " +
                            "Attempt number {RetryNumber}. " +
                            "Uri={ResponseUri}; " +
                            "RequestResponse={Content}",
                            restResponse.Result.StatusCode,
                            timeSpan,
                            retryNumber,
                            restResponse.Result.ResponseUri,
                            restResponse.Result.Content));

            // Each attempt goes through Execute, so retried attempts are logged individually as
            // well as by onRetry.
            return retryPolicy.Execute(() => Execute(client, request, logger));
        }
    }
}
