// Stand-in for Unity's engine: UnityWebRequest and its async operation. Sends real HTTP through one shared HttpClient
// on a background task; the operation completes when the reply (or the failure) is in.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        CancellationTokenSource cancel;
        volatile bool aborted;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }

        /// <summary>Seconds; 0 waits without limit.</summary>
        public int timeout { get; set; }

        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        // A later value for the same header (any case) replaces the earlier one.
        public void SetRequestHeader(string name, string value) { headers[name] = value; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (cancel != null) throw new InvalidOperationException("UnityWebRequest has already been sent");
            // Only absolute http and https URLs pass this check, and any other URL throws, whereas
            // Unity also accepts file URLs.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                throw new ArgumentException("Invalid URL: " + url);

            var message = new HttpRequestMessage(new HttpMethod(method ?? "GET"), uri);
            if (uploadHandler != null) message.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
            foreach (var header in headers)
            {
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            cancel = new CancellationTokenSource();
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            var operation = new UnityWebRequestAsyncOperation();
            Task.Run(() => Run(message, operation));
            return operation;
        }

        async Task Run(HttpRequestMessage message, UnityWebRequestAsyncOperation operation)
        {
            try
            {
                using (message)
                using (var response = await client.SendAsync(message, cancel.Token))
                {
                    byte[] body = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                    downloadHandler?.Receive(body);
                    int code = (int)response.StatusCode;
                    responseCode = code;
                    if (code >= 400)
                    {
                        error = "HTTP/1.1 " + code + " " + response.ReasonPhrase;
                        result = Result.ProtocolError;
                    }
                    else result = Result.Success;
                }
            }
            catch (Exception ex)
            {
                // Any failure other than an abort or a timeout is reported as a connection failure
                // here, whereas Unity reports some cases separately, such as a host that can't be
                // resolved.
                error = aborted ? "Request aborted" : ex is OperationCanceledException ? "Request timeout" : "Cannot connect to destination host";
                result = Result.ConnectionError;
            }
            operation.Complete();
        }

        public void Abort()
        {
            aborted = true;
            cancel?.Cancel();
        }

        public void Dispose()
        {
            if (result == Result.InProgress) Abort();
            uploadHandler?.Dispose();
            downloadHandler?.Dispose();
        }
    }
}
