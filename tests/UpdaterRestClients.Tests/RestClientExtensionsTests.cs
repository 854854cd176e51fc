/*
 * Tests for the Execute and SafeExecute extensions on RestSharp's RestClient. Each test gets a
 * Serilog logger that writes to an in-memory sink, so it can check how many events were logged and
 * at which level. xUnit creates a new instance for each test, so the collected events always start
 * empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using RestSharp;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using UpdaterRestClients.Extensions;
using Xunit;

namespace UpdaterRestClients.Tests
{
    public class RestClientExtensionsTests
    {
        private readonly EventCollector events = new EventCollector();
        private readonly ILogger logger;

        public RestClientExtensionsTests()
        {
            this.logger = new LoggerConfiguration().WriteTo.Sink(this.events).CreateLogger();
        }

        [Fact]
        public void ExecuteRunsTheRequestAndLogsInformation()
        {
            using var server = new FakeUpdateServer().Answer("ping", "pong");

            var response = new RestClient(server.Url).Execute(new RestRequest("ping"), this.logger);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("pong", response.Content);
            // A successful request must log exactly one event, at Information level.
            Assert.Equal(LogEventLevel.Information, Assert.Single(this.events.Events).Level);
        }

        [Fact]
        public void ExecuteGivesBackARefusedConnectionAsErrorResponseAndLogsError()
        {
            var response = new RestClient(FakeUpdateServer.DownUrl).Execute(new RestRequest("ping"), this.logger);

            Assert.NotNull(response.ErrorException);
            // A refused connection comes back as a response carrying ErrorException, not as a
            // thrown exception, with exactly one Error event.
            Assert.Equal(LogEventLevel.Error, Assert.Single(this.events.Events).Level);
        }

        [Fact]
        public void SafeExecuteRetriesAFailingRequestRetryCountTimes()
        {
            using var server = new FakeUpdateServer().Answer("ping", "broken", 500);

            // With a retry count of 3 against a server that always answers 500, four requests are
            // expected: the first plus three retries. Three "Request failed." events are expected,
            // and the final 500 response is returned.
            var response = new RestClient(server.Url).SafeExecute(new RestRequest("ping"), this.logger, 3, 0);

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal(4, server.RequestCount);
            Assert.Equal(3, this.events.Events.Count(item => item.MessageTemplate.Text.StartsWith("Request failed.")));
        }

        private sealed class EventCollector : ILogEventSink
        {
            /// <summary>
            /// Events are kept in the order the logger emits them.
            /// </summary>
            public List<LogEvent> Events { get; } = new List<LogEvent>();

            public void Emit(LogEvent logEvent)
            {
                this.Events.Add(logEvent);
            }
        }
    }
}
