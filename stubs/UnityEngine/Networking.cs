// Stand-in for Unity's web requests (UnityEngine.Networking): no network; file:// URIs are read from disk, anything else fails with a connection error.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public byte[] data => bytes;
        public string text => bytes == null ? null : System.Text.Encoding.UTF8.GetString(bytes);
        public bool isDone { get; internal set; }
        public string error { get; internal set; }
        public void Dispose() { }
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler { }
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType type;
        readonly string uri;
        public DownloadHandlerAudioClip(string uri, AudioType audioType) { this.uri = uri; type = audioType; }
        public DownloadHandlerAudioClip(Uri uri, AudioType audioType) : this(uri.AbsoluteUri, audioType) { }
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }
        public AudioClip audioClip => bytes == null ? null : AudioClip.Blank(Path.GetFileNameWithoutExtension(new Uri(uri).LocalPath), Math.Max(0.1f, bytes.Length * 8f / 128000f));
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }
    public class UploadHandler : IDisposable { public void Dispose() { } }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { public UnityWebRequest webRequest { get; internal set; } }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST";
        readonly System.Collections.Generic.Dictionary<string, string> headers = new System.Collections.Generic.Dictionary<string, string>();
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method) { this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }
        public string url { get; set; }
        public Uri uri { get => new Uri(url); set => url = value.AbsoluteUri; }
        public string method { get; set; }
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get; private set; }
        public float downloadProgress => isDone ? 1 : 0;
        public ulong downloadedBytes => (ulong)(downloadHandler?.bytes?.Length ?? 0);
        public void SetRequestHeader(string name, string value) => headers[name] = value;
        public string GetRequestHeader(string name) => headers.TryGetValue(name, out var v) ? v : null;
        public string GetResponseHeader(string name) => null;
        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "").Replace("%20", "+");
        public static string UnEscapeURL(string s) => Uri.UnescapeDataString((s ?? "").Replace('+', ' '));
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Get(Uri uri) => Get(uri.AbsoluteUri);
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            downloadHandler ??= new DownloadHandlerBuffer();
            try
            {
                var u = new Uri(url);
                if (!u.IsFile) throw new IOException("Cannot connect to destination host");
                downloadHandler.bytes = File.ReadAllBytes(u.LocalPath); responseCode = 200; result = Result.Success;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is UriFormatException) { error = e.Message; result = Result.ConnectionError; }
            isDone = true; downloadHandler.isDone = true; downloadHandler.error = error;
            var op = new UnityWebRequestAsyncOperation { webRequest = this }; op.isDone = true; return op;
        }
        public void Abort() { if (!isDone) { result = Result.ConnectionError; error = "Request aborted"; isDone = true; } }
        public void Dispose() { if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose(); }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
        public static UnityWebRequest GetAudioClip(Uri uri, AudioType audioType) => GetAudioClip(uri.AbsoluteUri, audioType);
    }
}
