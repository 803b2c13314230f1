// Stand-in for Unity.Collections: FixedString*Bytes, strings cut to the UTF-8 size of their struct.
using System;
using System.Text;

namespace Unity.Collections
{
    internal static class FixedString
    {
        public static string Fit(string s, int maxBytes)
        {
            s ??= string.Empty;
            var bytes = 0;
            for (var i = 0; i < s.Length; i++)
            {
                var n = char.IsHighSurrogate(s[i]) && i + 1 < s.Length ? 4 : s[i] < 0x80 ? 1 : s[i] < 0x800 ? 2 : 3;
                if ((bytes += n) > maxBytes) return s.Substring(0, i);
                if (n == 4) i++;
            }
            return s;
        }
    }

    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>
    {
        public const int UTF8MaxLengthInBytes = 29;
        private string _value;
        public FixedString32Bytes(string source) => _value = FixedString.Fit(source, UTF8MaxLengthInBytes);
        public string Value => _value ?? string.Empty;
        public int Length => Encoding.UTF8.GetByteCount(Value);
        public bool IsEmpty => Value.Length == 0;
        public override string ToString() => Value;
        public bool Equals(FixedString32Bytes other) => Value == other.Value;
        public override bool Equals(object obj) => obj is FixedString32Bytes o && Equals(o);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(FixedString32Bytes a, FixedString32Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString32Bytes a, FixedString32Bytes b) => !a.Equals(b);
        public static implicit operator FixedString32Bytes(string s) => new FixedString32Bytes(s);
    }

    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        public const int UTF8MaxLengthInBytes = 61;
        private string _value;
        public FixedString64Bytes(string source) => _value = FixedString.Fit(source, UTF8MaxLengthInBytes);
        public string Value => _value ?? string.Empty;
        public int Length => Encoding.UTF8.GetByteCount(Value);
        public bool IsEmpty => Value.Length == 0;
        public override string ToString() => Value;
        public bool Equals(FixedString64Bytes other) => Value == other.Value;
        public override bool Equals(object obj) => obj is FixedString64Bytes o && Equals(o);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(FixedString64Bytes a, FixedString64Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString64Bytes a, FixedString64Bytes b) => !a.Equals(b);
        public static implicit operator FixedString64Bytes(string s) => new FixedString64Bytes(s);
    }

    public struct FixedString4096Bytes : IEquatable<FixedString4096Bytes>
    {
        public const int UTF8MaxLengthInBytes = 4093;
        private string _value;
        public FixedString4096Bytes(string source) => _value = FixedString.Fit(source, UTF8MaxLengthInBytes);
        public string Value => _value ?? string.Empty;
        public int Length => Encoding.UTF8.GetByteCount(Value);
        public bool IsEmpty => Value.Length == 0;
        public override string ToString() => Value;
        public bool Equals(FixedString4096Bytes other) => Value == other.Value;
        public override bool Equals(object obj) => obj is FixedString4096Bytes o && Equals(o);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(FixedString4096Bytes a, FixedString4096Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString4096Bytes a, FixedString4096Bytes b) => !a.Equals(b);
        public static implicit operator FixedString4096Bytes(string s) => new FixedString4096Bytes(s);
    }
}
