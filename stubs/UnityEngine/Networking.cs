// Stand-in for Unity's UnityEngine.Networking (not the real engine): web requests over HttpClient.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace UnityEngine.Networking;

public class UploadHandler { internal byte[] data; }
public class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { this.data = data; } }
public class DownloadHandler { internal byte[] data; public string text => data == null ? "" : Encoding.UTF8.GetString(data); }
public class DownloadHandlerBuffer : DownloadHandler { }
public class UnityWebRequestAsyncOperation : AsyncOperation { }

// Synchronous: frames run faster than real time, so this keeps the game deterministic.
public class UnityWebRequest : IDisposable {
    public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
    static readonly HttpClient http = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
    readonly Dictionary<string, string> headers = new();
    readonly string url, method;
    public int timeout;
    public UploadHandler uploadHandler; public DownloadHandler downloadHandler;
    public Result result { get; private set; }
    public long responseCode { get; private set; }
    public string error { get; private set; }
    public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
    public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
    public static string EscapeURL(string s) => WebUtility.UrlEncode(s);
    public void SetRequestHeader(string name, string value) => headers[name] = value;
    public UnityWebRequestAsyncOperation SendWebRequest() {
        using var cts = new CancellationTokenSource();
        if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
        try {
            using var msg = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler?.data != null) msg.Content = new ByteArrayContent(uploadHandler.data);
            foreach (var h in headers) if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value)) msg.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
            using HttpResponseMessage resp = http.Send(msg, cts.Token);
            responseCode = (long)resp.StatusCode;
            if (downloadHandler != null) downloadHandler.data = resp.Content.ReadAsByteArrayAsync(cts.Token).Result;
            result = resp.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
            if (!resp.IsSuccessStatusCode) error = "HTTP/1.1 " + responseCode + " " + resp.ReasonPhrase;
        } catch (Exception e) {
            result = Result.ConnectionError; responseCode = 0;
            error = e is OperationCanceledException ? "Request timeout" : "Cannot connect to destination host";
        }
        // The operation comes back already done, unlike Unity, where it finishes on later frames.
        return new UnityWebRequestAsyncOperation { isDone = true };
    }
    /// <summary>
    /// Does nothing here; in Unity, Dispose frees the request's native resources.
    /// </summary>
    public void Dispose() { }
}
