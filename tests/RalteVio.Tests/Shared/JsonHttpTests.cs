/*
 * Runs JsonHttp.Send against a real loopback HttpListener to check request headers and bodies, and
 * how results are built for success, HTTP errors and network failures. The xUnit class fixture
 * shares one LocalHttpServer across the tests. Its background thread records each request in a
 * queue and answers by path. Run pumps the coroutine on the test thread, blocking on each yielded
 * AsyncOperation, and requires exactly one callback result. LastRequest drains the queue, so a
 * test reads the request it just sent.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RalteVio.Shared;
using UnityEngine;
using Xunit;

namespace RalteVio.Tests.Shared
{
    /// <summary>A small HTTP server on 127.0.0.1 answering by path, recording what it received.</summary>
    public sealed class LocalHttpServer : IDisposable
    {
        /// <summary>
        /// A header field is null when the request did not carry that header.
        /// </summary>
        public sealed class Seen
        {
            public string Method, Path, Body, ContentType, Accept, Authorization;
        }

        readonly HttpListener listener = new HttpListener();
        public readonly string Root;
        /// <summary>
        /// A concurrent queue, because the serve thread writes while the test thread reads.
        /// </summary>
        public readonly ConcurrentQueue<Seen> Requests = new ConcurrentQueue<Seen>();

        public LocalHttpServer()
        {
            // FreePort binds port 0 so the OS picks an unused port, then releases it for the
            // listener.
            Root = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(Root);
            listener.Start();
            // A background thread does not keep the test process alive once the tests finish.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, and that ends the loop.
                try { context = listener.GetContext(); } catch { return; }
                var request = context.Request;
                // The whole body is read before answering so the echo route can embed it.
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                // The request is recorded before the response is written, so it is already queued
                // when Send's result arrives.
                Requests.Enqueue(new Seen
                {
                    Method = request.HttpMethod, Path = request.Url.AbsolutePath, Body = body,
                    ContentType = request.Headers["Content-Type"], Accept = request.Headers["Accept"],
                    Authorization = request.Headers["Authorization"],
                });
                (int status, string text) = request.Url.AbsolutePath switch
                {
                    "/v1/echo" => (200, "{\"got\":" + (body.Length == 0 ? "null" : body) + "}"),
                    "/v1/full" => (409, "{\"error\":{\"code\":\"invite_full\",\"message\":\"Мест нет\"}}"),
                    "/v1/codeless" => (400, "{\"error\":{\"message\":\"no code\"}}"),
                    _ => (500, "oops"),
                };
                // The echo route wraps the body under "got", or null when empty. /v1/full sends an
                // error envelope with a code, /v1/codeless sends one without a code, and any other
                // path gets a 500 with a non-JSON body.
                context.Response.StatusCode = status;
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                // Closing the response completes the client's operation, which Run is waiting on.
                context.Response.Close();
            }
        }

        public void Dispose() { listener.Close(); }
    }

    public class JsonHttpTests : IClassFixture<LocalHttpServer>
    {
        readonly LocalHttpServer server;

        /// <summary>
        /// xUnit injects the same fixture instance into every test of this class.
        /// </summary>
        public JsonHttpTests(LocalHttpServer server) { this.server = server; }

        // Drives the coroutine by hand as the frame loop would: waits while a yielded operation is not done.
        static HttpResult Run(string method, string url, string body, IDictionary<string, string> headers = null)
        {
            var results = new List<HttpResult>();
            IEnumerator routine = JsonHttp.Send(method, url, body, headers, results.Add);
            // The deadline makes a hung request fail the test instead of blocking forever.
            DateTime deadline = DateTime.UtcNow.AddSeconds(15);
            while (routine.MoveNext())
            {
                // Only AsyncOperation yields are waited on; any other yielded value just moves on
                // to the next step.
                if (routine.Current is AsyncOperation operation)
                {
                    while (!operation.isDone)
                    {
                        Assert.True(DateTime.UtcNow < deadline, "request never finished");
                        Thread.Sleep(5);
                    }
                }
            }
            // Fails if the callback ran zero times or more than once.
            return Assert.Single(results);
        }

        LocalHttpServer.Seen LastRequest()
        {
            // Keeps only the newest entry and discards earlier ones left by other tests.
            LocalHttpServer.Seen last = null;
            while (server.Requests.TryDequeue(out var seen)) last = seen;
            return last;
        }

        [Fact]
        public void Send_Success_PostsJsonAndReturnsTheBody()
        {
            // The Cyrillic name checks that the UTF-8 body reaches the server byte for byte, and
            // the caller's header is sent as given.
            HttpResult result = Run("POST", server.Root + "v1/echo", "{\"name\":\"Аня\"}",
                new Dictionary<string, string> { { "Authorization", "Bearer t1" } });

            Assert.True(result.Ok);
            Assert.Equal(200, result.Status);
            Assert.Equal("{\"got\":{\"name\":\"Аня\"}}", result.Text);
            Assert.Null(result.ErrorCode);

            LocalHttpServer.Seen seen = LastRequest();
            Assert.Equal(("POST", "{\"name\":\"Аня\"}"), (seen.Method, seen.Body));
            // StartsWith leaves room for a parameter such as a charset after the media type.
            Assert.StartsWith("application/json", seen.ContentType);
            Assert.Equal("application/json", seen.Accept);
            Assert.Equal("Bearer t1", seen.Authorization);
        }

        [Fact]
        public void Send_GetHasNoContentType_AndCallerHeadersReplaceDefaults()
        {
            // The lowercase "accept" key still replaces the default Accept, so header names are
            // matched without regard to case.
            HttpResult result = Run("GET", server.Root + "v1/echo", null, new Dictionary<string, string> { { "accept", "text/plain" } });
            Assert.True(result.Ok);
            LocalHttpServer.Seen seen = LastRequest();
            Assert.Equal("GET", seen.Method);
            Assert.Null(seen.ContentType);
            Assert.Equal("text/plain", seen.Accept);
        }

        /// <summary>
        /// When the body is an error envelope with a code, its code and message are used. Otherwise
        /// the code is "http_" plus the status and the message is the status line.
        /// </summary>
        [Theory]
        [InlineData("v1/full", 409, "invite_full", "Мест нет")]
        [InlineData("v1/codeless", 400, "http_400", "HTTP/1.1 400 Bad Request")]
        [InlineData("v1/missing", 500, "http_500", "HTTP/1.1 500 Internal Server Error")]
        public void Send_HttpError_UsesTheEnvelopeElseTheStatus(string path, long status, string code, string message)
        {
            HttpResult result = Run("PATCH", server.Root + path, "{}");
            Assert.False(result.Ok);
            Assert.Equal(status, result.Status);
            Assert.Equal(code, result.ErrorCode);
            Assert.Equal(message, result.ErrorMessage);
            Assert.NotNull(result.Text);                       // the body is kept on failure
        }

        [Fact]
        public void Send_NoServer_IsANetworkError()
        {
            // Nothing listens on a freshly freed port, so the connection fails and Send reports
            // status 0.
            HttpResult result = Run("GET", "http://127.0.0.1:" + LocalHttpServer.FreePort() + "/v1/version", null);
            Assert.False(result.Ok);
            Assert.Equal(0, result.Status);
            Assert.Equal("network_error", result.ErrorCode);
            Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
        }

        [Fact]
        public void Send_UnusableUrl_IsANetworkErrorWithoutThrowing()
        {
            // An unparseable URL comes back through the callback like any network failure, not as
            // an exception from Send.
            HttpResult result = Run("GET", "not a url", null);
            Assert.False(result.Ok);
            Assert.Equal(0, result.Status);
            Assert.Equal("network_error", result.ErrorCode);
            Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
        }
    }
}
