// Stand-in for Unity's engine: the upload and download handlers of UnityWebRequest (raw bytes out, a buffer in).
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public partial class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public void Dispose() { }
    }

    public partial class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public partial class DownloadHandler : IDisposable
    {
        volatile byte[] received;

        // The body as UTF-8; null before anything arrived.
        public string text => received == null ? null : Encoding.UTF8.GetString(received);

        internal void Receive(byte[] body) { received = body; }

        public void Dispose() { }
    }

    public partial class DownloadHandlerBuffer : DownloadHandler
    {
    }
}
