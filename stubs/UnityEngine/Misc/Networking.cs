// Stand-in for UnityEngine.Networking (Unity engine): UnityWebRequest does real HTTP through HttpClient, synchronously inside SendWebRequest
// (hosts with an in-process stand-in registered in UnityWebRequest.Hosts are answered by it).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
        public bool isDone { get; internal set; }
        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbDELETE = "DELETE";
        private static readonly HttpClient _client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly Dictionary<string, string> _requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _responseHeaders;

        // Host: in-process stand-ins for outside servers, by host name; a handler answers a request with (status code, body).
        public static readonly Dictionary<string, Func<UnityWebRequest, (int Code, string Body)>> Hosts =
            new Dictionary<string, Func<UnityWebRequest, (int Code, string Body)>>(StringComparer.OrdinalIgnoreCase);

        public UnityWebRequest()
        {
        }

        public UnityWebRequest(string url, string method = kHttpVerbGET, DownloadHandler downloadHandler = null, UploadHandler uploadHandler = null)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get; private set; }
        /// <summary>
        /// Progress here is only 0 or 1; Unity reports fractions in between while the transfer
        /// runs.
        /// </summary>
        public float downloadProgress => isDone ? 1f : 0f;
        public float uploadProgress => isDone ? 1f : 0f;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer());
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE, new DownloadHandlerBuffer());

        public static UnityWebRequest Post(string uri, string postData) => Post(uri, postData, "application/x-www-form-urlencoded");

        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType });

        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData ?? ""));

        public static UnityWebRequest Put(string uri, byte[] bodyData) =>
            new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData) { contentType = "application/octet-stream" });

        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "").Replace("%20", "+");
        public static string UnEscapeURL(string s) => Uri.UnescapeDataString((s ?? "").Replace("+", " "));

        public void SetRequestHeader(string name, string value) => _requestHeaders[name] = value;
        public string GetRequestHeader(string name) => _requestHeaders.TryGetValue(name, out string v) ? v : null;
        public string GetResponseHeader(string name) => _responseHeaders != null && _responseHeaders.TryGetValue(name, out string v) ? v : null;
        public Dictionary<string, string> GetResponseHeaders() => _responseHeaders;

        internal static UnityWebRequest Unreachable(string url, string method)
        {
            UnityWebRequest r = new UnityWebRequest(url, method, new DownloadHandlerBuffer());
            r.Finish(Result.ConnectionError, "Cannot connect to destination host", 0);
            return r;
        }

        private void Finish(Result result, string error, long code)
        {
            this.result = result;
            this.error = error;
            responseCode = code;
            isDone = true;
            if (downloadHandler != null)
            {
                downloadHandler.isDone = true;
            }
        }

        /// <summary>
        /// Unlike Unity, where the request runs in the background and isDone becomes true on a
        /// later frame, this stub does the whole exchange (Hosts handler or HttpClient call) before
        /// returning, so the request is already finished when the operation comes back.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                Send();
            }
            catch (OperationCanceledException)
            {
                Finish(Result.ConnectionError, "Request timeout", 0);
            }
            catch (Exception e) when (e is HttpRequestException || e is InvalidOperationException || e is NotSupportedException || e is UriFormatException || e is ArgumentException)
            {
                Finish(Result.ConnectionError, "Cannot connect to destination host", 0);
            }
            UnityWebRequestAsyncOperation op = new UnityWebRequestAsyncOperation { webRequest = this };
            op.Tick();
            return op;
        }

        private void Send()
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && Hosts.TryGetValue(uri.Host, out var handler))
            {
                (int status, string text) = handler(this);
                if (downloadHandler != null)
                {
                    downloadHandler.data = Encoding.UTF8.GetBytes(text ?? "");
                }
                Finish(status >= 400 ? Result.ProtocolError : Result.Success, status >= 400 ? $"HTTP/1.1 {status}" : null, status);
                return;
            }
            using HttpRequestMessage msg = new HttpRequestMessage(new HttpMethod(method), url);
            using CancellationTokenSource cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            if (uploadHandler?.data != null)
            {
                msg.Content = new ByteArrayContent(uploadHandler.data);
            }
            foreach (KeyValuePair<string, string> h in _requestHeaders)
            {
                if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value))
                {
                    msg.Content ??= new ByteArrayContent(new byte[0]);
                    msg.Content.Headers.Remove(h.Key);
                    msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
            }
            if (msg.Content != null && msg.Content.Headers.ContentType == null && uploadHandler?.contentType != null)
            {
                msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
            }
            using HttpResponseMessage resp = _client.Send(msg, cts.Token);
            _responseHeaders = resp.Headers.Concat(resp.Content.Headers).ToDictionary(h => h.Key, h => string.Join(", ", h.Value), StringComparer.OrdinalIgnoreCase);
            byte[] body = resp.Content.ReadAsByteArrayAsync(cts.Token).GetAwaiter().GetResult();
            if (downloadHandler != null)
            {
                downloadHandler.data = body;
            }
            int code = (int)resp.StatusCode;
            Finish(code >= 400 ? Result.ProtocolError : Result.Success, code >= 400 ? $"HTTP/1.1 {code} {resp.ReasonPhrase}" : null, code);
        }

        /// <summary>
        /// Unity halts only a request still in progress, but here every request has already
        /// finished, so Abort replaces even a successful result with ConnectionError and a response
        /// code of 0.
        /// </summary>
        public void Abort() => Finish(Result.ConnectionError, "Request aborted", 0);

        public void Dispose()
        {
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }
    }
}
