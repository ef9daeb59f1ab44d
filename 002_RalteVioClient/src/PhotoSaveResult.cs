namespace RalteVio.Client
{
    /// <summary>What saving a photo gave: the file and its size, the thumbnail pixels, or the error.</summary>
    public sealed class PhotoSaveResult
    {
        public string Path;
        /// <summary>Null when the photo was saved.</summary>
        public string Error;
        public int Width, Height;
        /// <summary>Bytes of the PNG written.</summary>
        public long Bytes;
        /// <summary>The thumbnail as raw RGBA32, rows from the bottom.</summary>
        public byte[] Thumb;
        public int ThumbWidth, ThumbHeight;
    }
}
