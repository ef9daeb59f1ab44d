using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine.Networking;
using RalteVio.Shared.Protocol;

namespace RalteVio.Shared
{
    /// <summary>
    /// Filled by JsonHttp.Send and handed to its callback.
    /// </summary>
    public sealed class HttpResult
    {
        /// <summary>True only for a successful request.</summary>
        public bool Ok;

        /// <summary>0 when no response was received at all (offline, timeout).</summary>
        public long Status;

        /// <summary>Raw response body.</summary>
        public string Text;

        /// <summary>Error code from the error envelope, <c>http_</c> plus the status, or <c>network_error</c>.</summary>
        public string ErrorCode;

        /// <summary>
        /// Server message from the envelope, or the transport's error text.
        /// </summary>
        public string ErrorMessage;
    }

    /// <summary>
    /// Sends a JSON request to the backend from a coroutine and reports the outcome as an
    /// <see cref="HttpResult"/>. Request bodies are sent as UTF-8.
    /// </summary>
    public static class JsonHttp
    {
        /// <summary>
        /// Run as a coroutine; done is called exactly once per run unless the coroutine is stopped,
        /// and may be null.
        /// </summary>
        public static IEnumerator Send(string method, string url, string bodyJson, IDictionary<string, string> headers, Action<HttpResult> done)
        {
            using (var request = new UnityWebRequest(url, method))
            {
                if (bodyJson != null)
                {
                    // Only set when there is a body, so GET sends no Content-Type.
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(bodyJson));
                    request.SetRequestHeader("Content-Type", "application/json");
                }

                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Accept", "application/json");
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        // Added after the defaults, so a caller header with the same name replaces
                        // Accept or Content-Type.
                        request.SetRequestHeader(header.Key, header.Value);
                    }
                }

                // A dead or wrong address must fail fast, never hang the applet.
                request.timeout = CozyConstants.HttpTimeoutSeconds;

                UnityWebRequestAsyncOperation operation = null;
                string sendError = null;
                try
                {
                    // Failures here are reported through done rather than thrown out of the
                    // coroutine.
                    operation = request.SendWebRequest();
                }
                catch (Exception ex) // invalid URL and such, surfaced without throwing
                {
                    sendError = ex.Message;
                }

                if (sendError != null)
                {
                    if (done != null)
                    {
                        // Status stays 0, which marks that no response arrived.
                        done(new HttpResult { ErrorCode = "network_error", ErrorMessage = sendError });
                    }

                    yield break;
                }

                // The request is disposed only after completion, when the using block ends.
                yield return operation;

                // The body is kept even on failure so the envelope can be read.
                var result = new HttpResult { Status = request.responseCode, Text = request.downloadHandler != null ? request.downloadHandler.text : null };
                if (request.result == UnityWebRequest.Result.Success)
                {
                    result.Ok = true;
                }
                else if (request.result == UnityWebRequest.Result.ProtocolError)
                {
                    var envelope = CozyJson.TryDeserialize<ErrorEnvelope>(result.Text);
                    // An envelope without a code is treated as no envelope.
                    if (envelope != null && envelope.Error != null && !string.IsNullOrEmpty(envelope.Error.Code))
                    {
                        result.ErrorCode = envelope.Error.Code;
                        result.ErrorMessage = envelope.Error.Message;
                    }
                    else
                    {
                        // A 500 without an envelope gives "http_500".
                        result.ErrorCode = "http_" + result.Status;
                        result.ErrorMessage = request.error;
                    }
                }
                else
                {
                    // Connection and data-processing failures; Status may be 0 here.
                    result.ErrorCode = "network_error";
                    result.ErrorMessage = request.error;
                }

                if (done != null)
                {
                    done(result);
                }
            }
        }
    }
}
