// Stand-in for Unity's UnityWebRequest: real HTTP through one shared HttpClient. The request runs on the thread
// pool; its result is set, and its operation completes, on the frame thread during a later frame, as in Unity.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() { }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        /// <summary>
        /// This stub neither stores nor sends cookies unless one is set as a header. Unity keeps
        /// cookies from earlier responses and sends them again.
        /// </summary>
        static readonly HttpClient http = new HttpClient(new SocketsHttpHandler { UseCookies = false, PooledConnectionLifetime = TimeSpan.FromMinutes(2) }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource abort = new CancellationTokenSource();
        Dictionary<string, string> responseHeaders;
        UnityWebRequestAsyncOperation operation;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        // Seconds for the whole request; 0 waits as long as it takes.
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with a null or empty name");
            if (value == null) throw new ArgumentException("Cannot set a request header with a null value");
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent and its request headers cannot be altered");
            requestHeaders[name] = value;
        }

        public string GetResponseHeader(string name) => responseHeaders != null && responseHeaders.TryGetValue(name, out var v) ? v : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its properties cannot be altered");
            operation = new UnityWebRequestAsyncOperation();
            string target = UrlMap.Rewrite(url);
            string verb = string.IsNullOrEmpty(method) ? "GET" : method;
            var headers = new Dictionary<string, string>(requestHeaders, StringComparer.OrdinalIgnoreCase);
            byte[] body = uploadHandler?.payload;
            int seconds = timeout;
            Task.Run(() => Send(target, verb, headers, body, seconds));
            return operation;
        }

        // Disposing a request still in flight aborts it; its operation then completes with "Request aborted".
        public void Dispose() => abort.Cancel();

        async Task Send(string target, string verb, Dictionary<string, string> headers, byte[] body, int seconds)
        {
            long code = 0;
            byte[] received = null;
            var answerHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Result outcome;
            string message = null;
            using var timer = seconds > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(seconds)) : new CancellationTokenSource();
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, abort.Token);
            try
            {
                // Only http and https are accepted. A file URL, which Unity's UnityWebRequest can
                // load, fails here with "Malformed URL".
                if (!Uri.TryCreate(target, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) throw new UriFormatException();
                using var request = new HttpRequestMessage(new HttpMethod(verb), uri);
                if (body != null) request.Content = new ByteArrayContent(body);
                if (body != null && !headers.ContainsKey("Content-Type")) headers["Content-Type"] = "application/octet-stream";
                foreach (var h in headers)
                {
                    // Content-Type and the other body headers are refused on the request and go on the content.
                    if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value)) request.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancel.Token).ConfigureAwait(false);
                code = (long)response.StatusCode;
                received = await response.Content.ReadAsByteArrayAsync(cancel.Token).ConfigureAwait(false);
                foreach (var h in response.Headers) answerHeaders[h.Key] = string.Join(", ", h.Value);
                foreach (var h in response.Content.Headers) answerHeaders[h.Key] = string.Join(", ", h.Value);
                outcome = code >= 400 ? Result.ProtocolError : Result.Success;
                if (code >= 400) message = $"HTTP/1.1 {code} {response.ReasonPhrase}";
            }
            catch (OperationCanceledException) when (!abort.IsCancellationRequested)
            {
                (code, received, outcome, message) = (0, null, Result.ConnectionError, "Request timeout");
            }
            catch (OperationCanceledException)
            {
                (code, received, outcome, message) = (0, null, Result.ConnectionError, "Request aborted");
            }
            catch (UriFormatException)
            {
                (code, received, outcome, message) = (0, null, Result.ConnectionError, "Malformed URL");
            }
            catch (Exception e)
            {
                (code, received, outcome, message) = (0, null, Result.ConnectionError, Describe(e));
            }
            Engine.Post(() =>
            {
                responseCode = code;
                result = outcome;
                error = message;
                responseHeaders = answerHeaders;
                if (downloadHandler != null) downloadHandler.received = received;
                operation.Complete();
            });
        }

        static string Describe(Exception e)
        {
            for (var x = e; x != null; x = x.InnerException)
            {
                if (x is SocketException s)
                {
                    switch (s.SocketErrorCode)
                    {
                        case SocketError.HostNotFound:
                        case SocketError.NoData:
                        case SocketError.TryAgain: return "Cannot resolve destination host";
                        default: return "Cannot connect to destination host";
                    }
                }
            }
            return e.Message;
        }
    }
}
