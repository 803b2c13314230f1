// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): INetworkSerializable and a BufferSerializer that really writes and reads bytes.
using System.IO;

namespace Unity.Netcode
{
    /// <summary>
    /// BufferSerializer writes and reads through a BinaryWriter or BinaryReader on a MemoryStream
    /// rather than Netcode's FastBufferWriter and FastBufferReader, covers only bool, float and
    /// string, and writes a null string as empty.
    /// </summary>
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
        void SerializeValue(ref bool value);
        void SerializeValue(ref float value);
        void SerializeValue(ref string value);
    }

    public readonly struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private readonly TReaderWriter _impl;

        public BufferSerializer(TReaderWriter implementation) => _impl = implementation;

        public bool IsReader => _impl.IsReader;
        public bool IsWriter => _impl.IsWriter;
        public void SerializeValue(ref bool value) => _impl.SerializeValue(ref value);
        public void SerializeValue(ref float value) => _impl.SerializeValue(ref value);
        public void SerializeValue(ref string value) => _impl.SerializeValue(ref value);
    }

    public sealed class BufferSerializerWriter : IReaderWriter
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _writer;

        public BufferSerializerWriter() => _writer = new BinaryWriter(_stream);

        public bool IsReader => false;
        public bool IsWriter => true;
        public byte[] ToArray() => _stream.ToArray();
        public void SerializeValue(ref bool value) => _writer.Write(value);
        public void SerializeValue(ref float value) => _writer.Write(value);
        public void SerializeValue(ref string value) => _writer.Write(value ?? string.Empty);
    }

    public sealed class BufferSerializerReader : IReaderWriter
    {
        private readonly BinaryReader _reader;

        public BufferSerializerReader(byte[] buffer) => _reader = new BinaryReader(new MemoryStream(buffer));

        public bool IsReader => true;
        public bool IsWriter => false;
        public void SerializeValue(ref bool value) => value = _reader.ReadBoolean();
        public void SerializeValue(ref float value) => value = _reader.ReadSingle();
        public void SerializeValue(ref string value) => value = _reader.ReadString();
    }
}
