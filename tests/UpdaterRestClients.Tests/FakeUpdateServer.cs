/*
 * Starts an HttpListener on a free loopback port, with a background thread that serves requests
 * one at a time. Each request raises the counter first. The thread then looks up the request path
 * among the answers registered with Answer and sends 404 "not found" when there is none. Dispose
 * closes the listener, which makes the waiting GetContext throw and ends the thread.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace UpdaterRestClients.Tests
{
    // An update server on 127.0.0.1 that answers the paths a test gives it, 404 for the rest, and counts the requests.
    public sealed class FakeUpdateServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Keyed by the absolute request path, including its leading slash; a concurrent dictionary
        /// because Answer can run while the serve thread reads.
        /// </summary>
        private readonly ConcurrentDictionary<string, (int Status, byte[] Body)> answers =
            new ConcurrentDictionary<string, (int Status, byte[] Body)>();
        private int requestCount;

        public FakeUpdateServer()
        {
            this.Url = $"http://127.0.0.1:{FreePort()}/";
            this.listener.Prefixes.Add(this.Url);
            this.listener.Start();
            // A background thread, so a server that is never disposed does not keep the process
            // alive.
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        public string Url { get; }

        public int RequestCount => this.requestCount;

        // A loopback URL on which nothing listens.
        public static string DownUrl => $"http://127.0.0.1:{FreePort()}/";

        public FakeUpdateServer Answer(string path, string body, int status = 200)
        {
            // A second Answer for the same path replaces the first; returning this lets calls be
            // chained.
            this.answers["/" + path] = (status, Encoding.UTF8.GetBytes(body));
            return this;
        }

        public void Dispose()
        {
            this.listener.Close();
        }

        /// <summary>
        /// Binding port 0 lets the system choose an unused port; stopping releases it, to be taken
        /// by the HttpListener or, for DownUrl, left with nothing listening.
        /// </summary>
        private static int FreePort()
        {
            var tcpListener = new TcpListener(IPAddress.Loopback, 0);
            tcpListener.Start();
            var port = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
            tcpListener.Stop();
            return port;
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                // Counted before the lookup, so 404 answers count too, which the fallback test
                // relies on.
                Interlocked.Increment(ref this.requestCount);
                if (!this.answers.TryGetValue(context.Request.Url.AbsolutePath, out var answer))
                {
                    answer = (404, Encoding.UTF8.GetBytes("not found"));
                }

                context.Response.StatusCode = answer.Status;
                context.Response.OutputStream.Write(answer.Body, 0, answer.Body.Length);
                // Close ends the response so the client receives it.
                context.Response.Close();
            }
        }
    }
}
