// Stand-in for Unity.Collections: the fixed-size strings the network code stores and sends. Each keeps a string within
// its UTF-8 byte limit (FixedString64Bytes 61, FixedString128Bytes 125); a longer string
// throws, as Unity's constructor does with collection checks on.
using System;
using System.Text;

namespace Unity.Collections
{
    public partial struct FixedString32Bytes : IEquatable<FixedString32Bytes>
    {
        /// <summary>
        /// This stub has no constructor taking a string, so every FixedString32Bytes here stays
        /// empty; Unity's type can be built from a string.
        /// </summary>
        readonly string value;

        public override string ToString() => value ?? string.Empty;
        public bool Equals(FixedString32Bytes other) => string.Equals(ToString(), other.ToString(), StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is FixedString32Bytes other && Equals(other);
        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(ToString());
        public static bool operator ==(FixedString32Bytes a, FixedString32Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString32Bytes a, FixedString32Bytes b) => !a.Equals(b);
    }

    public partial struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        readonly string value;

        public FixedString64Bytes(string source)
        {
            if (Encoding.UTF8.GetByteCount(source) > 61) throw new ArgumentException("FixedString64Bytes: Truncation while copying \"" + source + "\"");
            value = source;
        }

        public bool IsEmpty => string.IsNullOrEmpty(value);

        public override string ToString() => value ?? string.Empty;
        public bool Equals(FixedString64Bytes other) => string.Equals(ToString(), other.ToString(), StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is FixedString64Bytes other && Equals(other);
        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(ToString());
        public static bool operator ==(FixedString64Bytes a, FixedString64Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString64Bytes a, FixedString64Bytes b) => !a.Equals(b);
    }

    public partial struct FixedString128Bytes : IEquatable<FixedString128Bytes>
    {
        readonly string value;

        public FixedString128Bytes(string source)
        {
            if (Encoding.UTF8.GetByteCount(source) > 125) throw new ArgumentException("FixedString128Bytes: Truncation while copying \"" + source + "\"");
            value = source;
        }

        public override string ToString() => value ?? string.Empty;
        public bool Equals(FixedString128Bytes other) => string.Equals(ToString(), other.ToString(), StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is FixedString128Bytes other && Equals(other);
        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(ToString());
        public static bool operator ==(FixedString128Bytes a, FixedString128Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString128Bytes a, FixedString128Bytes b) => !a.Equals(b);
    }
}
