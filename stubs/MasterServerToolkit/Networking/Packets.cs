// Stand-in for MasterServerToolkit.Networking (MasterServerToolkit): packets and their big-endian binary serialization.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MasterServerToolkit.Networking
{
    public interface ISerializablePacket
    {
        void ToBinaryWriter(EndianBinaryWriter writer);
        void FromBinaryReader(EndianBinaryReader reader);
        byte[] ToBytes();
    }

    public abstract class SerializablePacket : ISerializablePacket
    {
        public abstract void ToBinaryWriter(EndianBinaryWriter writer);
        public abstract void FromBinaryReader(EndianBinaryReader reader);
        public byte[] ToBytes() => Wire.Pack(ToBinaryWriter);

        public static T FromBytes<T>(byte[] data, T packet) where T : ISerializablePacket
        {
            packet.FromBinaryReader(Wire.Read(data));
            return packet;
        }
    }

    internal static class Wire
    {
        public static byte[] Pack(Action<EndianBinaryWriter> write)
        {
            var ms = new MemoryStream();
            write(new EndianBinaryWriter(ms));
            return ms.ToArray();
        }

        public static EndianBinaryReader Read(byte[] data) => new EndianBinaryReader(new MemoryStream(data ?? new byte[0]));
    }

    public class EndianBinaryWriter
    {
        public EndianBinaryWriter(Stream stream) { BaseStream = stream; }
        public Stream BaseStream { get; }

        private void Put(ulong value, int size)
        {
            for (int i = size - 1; i >= 0; i--) BaseStream.WriteByte((byte)(value >> (8 * i)));
        }

        public void Write(bool value) => BaseStream.WriteByte(value ? (byte)1 : (byte)0);
        public void Write(byte value) => BaseStream.WriteByte(value);
        public void Write(sbyte value) => BaseStream.WriteByte((byte)value);
        public void Write(short value) => Put((ushort)value, 2);
        public void Write(ushort value) => Put(value, 2);
        public void Write(int value) => Put((uint)value, 4);
        public void Write(uint value) => Put(value, 4);
        public void Write(long value) => Put((ulong)value, 8);
        public void Write(ulong value) => Put(value, 8);
        public void Write(float value) => Write(BitConverter.SingleToInt32Bits(value));
        public void Write(double value) => Write(BitConverter.DoubleToInt64Bits(value));
        public void Write(byte[] value) => BaseStream.Write(value, 0, value.Length);
        public void Write(ISerializablePacket packet) => packet.ToBinaryWriter(this);

        public void Write(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            Write(bytes.Length);
            Write(bytes);
        }

        public void Write(Dictionary<string, string> dictionary)
        {
            Write(dictionary.Count);
            foreach (var pair in dictionary)
            {
                Write(pair.Key);
                Write(pair.Value);
            }
        }
    }

    public class EndianBinaryReader
    {
        public EndianBinaryReader(Stream stream) { BaseStream = stream; }
        public Stream BaseStream { get; }

        private ulong Get(int size)
        {
            ulong value = 0;
            for (int i = 0; i < size; i++)
            {
                int b = BaseStream.ReadByte();
                if (b < 0) throw new EndOfStreamException();
                value = (value << 8) | (byte)b;
            }
            return value;
        }

        public bool ReadBoolean() => Get(1) != 0;
        public byte ReadByte() => (byte)Get(1);
        public sbyte ReadSByte() => (sbyte)Get(1);
        public short ReadInt16() => (short)Get(2);
        public ushort ReadUInt16() => (ushort)Get(2);
        public int ReadInt32() => (int)Get(4);
        public uint ReadUInt32() => (uint)Get(4);
        public long ReadInt64() => (long)Get(8);
        public ulong ReadUInt64() => Get(8);
        public float ReadSingle() => BitConverter.Int32BitsToSingle(ReadInt32());
        public double ReadDouble() => BitConverter.Int64BitsToDouble(ReadInt64());

        public byte[] ReadBytes(int count)
        {
            var bytes = new byte[count];
            if (BaseStream.Read(bytes, 0, count) != count) throw new EndOfStreamException();
            return bytes;
        }

        public string ReadString() => Encoding.UTF8.GetString(ReadBytes(ReadInt32()));

        public T ReadPacket<T>(T packet) where T : ISerializablePacket
        {
            packet.FromBinaryReader(this);
            return packet;
        }

        public Dictionary<string, string> ReadDictionary()
        {
            var dictionary = new Dictionary<string, string>();
            for (int i = ReadInt32(); i > 0; i--) dictionary[ReadString()] = ReadString();
            return dictionary;
        }
    }

    public static class SerializationExtensions
    {
        public static byte[] ToBytes(this string value) => Encoding.UTF8.GetBytes(value ?? string.Empty);
    }
}
