// Stand-in for Unity's UnityWebRequest upload and download handlers: the bytes sent, and the bytes received kept
// in memory.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public abstract class UploadHandler
    {
        internal byte[] payload;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data == null ? Array.Empty<byte>() : (byte[])data.Clone(); }
    }

    public abstract class DownloadHandler
    {
        // Null until an answer arrived: a request that never reached a server leaves no text.
        internal byte[] received;

        public byte[] data => received;

        public string text
        {
            get
            {
                if (received == null) return null;
                var span = received.AsSpan();
                if (span.StartsWith(Encoding.UTF8.Preamble)) span = span.Slice(Encoding.UTF8.Preamble.Length);
                return Encoding.UTF8.GetString(span);
            }
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }
}
