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
        public void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string uri;
        public DownloadHandlerAudioClip(string uri, AudioType audioType) { this.uri = uri; }
        /// <summary>
        /// This stub decodes no audio. It returns a blank clip named after the file, with its
        /// length estimated from the byte count as if at 128 kbit/s: a 16,000-byte file gives one
        /// second. Unity decodes the downloaded data.
        /// </summary>
        public static AudioClip GetContent(UnityWebRequest www) => www.downloadHandler is DownloadHandlerAudioClip h && h.bytes != null
            ? AudioClip.Blank(Path.GetFileNameWithoutExtension(new Uri(h.uri).LocalPath), Math.Max(0.1f, h.bytes.Length * 8f / 128000f)) : null;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        UnityWebRequest(string url, DownloadHandler handler) { this.url = url; downloadHandler = handler; }
        public string url { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        /// <summary>
        /// Headers are dropped in this stub.
        /// </summary>
        public void SetRequestHeader(string name, string value) { }
        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "").Replace("%20", "+");
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, new DownloadHandler());
        internal static UnityWebRequest Get(string uri, DownloadHandler handler) => new UnityWebRequest(uri, handler);
        public AsyncOperation SendWebRequest()
        {
            try
            {
                var u = new Uri(url);
                if (!u.IsFile) throw new IOException("Cannot connect to destination host");
                downloadHandler.bytes = File.ReadAllBytes(u.LocalPath); result = Result.Success;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is UriFormatException) { error = e.Message; result = Result.ConnectionError; }
            var op = new AsyncOperation(); op.isDone = true; return op;
        }
        public void Dispose() => downloadHandler?.Dispose();
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => UnityWebRequest.Get(uri, new DownloadHandlerAudioClip(uri, audioType));
    }
}
