// Stand-in for MasterServerToolkit.Networking (MasterServerToolkit): messages, responses and packet handlers.
using System;
using System.Text;

namespace MasterServerToolkit.Networking
{
    public enum ResponseStatus : byte { Default, Success, Timeout, Error, Unauthorized, Invalid, Failed, NotConnected, NotHandled, Ok, NotFound }

    public enum DeliveryMethod : byte { Reliable, Unreliable }

    public delegate void ResponseCallback(ResponseStatus status, IIncomingMessage response);

    public interface IOutgoingMessage
    {
        ushort OpCode { get; }
        byte[] Data { get; }
        int? AckRequestId { get; set; }
        ResponseStatus Status { get; set; }
    }

    public class OutgoingMessage : IOutgoingMessage
    {
        public OutgoingMessage(ushort opCode, byte[] data)
        {
            OpCode = opCode;
            Data = data ?? new byte[0];
        }

        public ushort OpCode { get; }
        public byte[] Data { get; }
        public int? AckRequestId { get; set; }
        public ResponseStatus Status { get; set; }
    }

    public static class MessageHelper
    {
        public static IOutgoingMessage Create(ushort opCode) => new OutgoingMessage(opCode, new byte[0]);
        public static IOutgoingMessage Create(ushort opCode, byte[] data) => new OutgoingMessage(opCode, data);
        public static IOutgoingMessage Create(ushort opCode, string data) => new OutgoingMessage(opCode, data.ToBytes());
        public static IOutgoingMessage Create(ushort opCode, int data) => new OutgoingMessage(opCode, Wire.Pack(w => w.Write(data)));
        public static IOutgoingMessage Create(ushort opCode, ISerializablePacket packet) => new OutgoingMessage(opCode, packet.ToBytes());
    }

    public interface IIncomingMessage
    {
        ushort OpCode { get; }
        IPeer Peer { get; }
        ResponseStatus Status { get; }
        int? AckRequestId { get; }
        byte[] AsBytes();
        string AsString(string defaultValue = "");
        int AsInt();
        bool AsBool();
        T Deserialize<T>(T packet) where T : ISerializablePacket;
        void Respond(byte[] data, ResponseStatus status = ResponseStatus.Default);
        void Respond(string data, ResponseStatus status = ResponseStatus.Default);
        void Respond(int data, ResponseStatus status = ResponseStatus.Default);
        void Respond(ISerializablePacket packet, ResponseStatus status = ResponseStatus.Default);
        void Respond(IOutgoingMessage message, ResponseStatus status = ResponseStatus.Default);
        void Respond(ResponseStatus status = ResponseStatus.Default);
    }

    public class IncomingMessage : IIncomingMessage
    {
        private readonly byte[] _data;

        public IncomingMessage(ushort opCode, byte flags, byte[] data, DeliveryMethod deliveryMethod, IPeer peer)
        {
            OpCode = opCode;
            _data = data ?? new byte[0];
            Peer = peer;
        }

        public ushort OpCode { get; }
        public IPeer Peer { get; }
        public ResponseStatus Status { get; internal set; }
        public int? AckRequestId { get; internal set; }

        public byte[] AsBytes() => _data;
        public string AsString(string defaultValue = "") => _data.Length == 0 ? defaultValue : Encoding.UTF8.GetString(_data);
        public int AsInt() => _data.Length < 4 ? 0 : Wire.Read(_data).ReadInt32();
        public bool AsBool() => _data.Length > 0 && _data[0] != 0;
        public T Deserialize<T>(T packet) where T : ISerializablePacket => SerializablePacket.FromBytes(_data, packet);

        public void Respond(byte[] data, ResponseStatus status = ResponseStatus.Default)
        {
            // In MasterServerToolkit a response goes out over the peer's network connection. Here
            // it goes through Peer.SendResponse to the in-process twin or the Remote link, and
            // nothing is sent when the message has no ack id or its peer is not this stub's Peer
            // class.
            if (AckRequestId.HasValue) (Peer as Peer)?.SendResponse(OpCode, AckRequestId.Value, data, status);
        }

        public void Respond(string data, ResponseStatus status = ResponseStatus.Default) => Respond(data.ToBytes(), status);
        public void Respond(int data, ResponseStatus status = ResponseStatus.Default) => Respond(Wire.Pack(w => w.Write(data)), status);
        public void Respond(ISerializablePacket packet, ResponseStatus status = ResponseStatus.Default) => Respond(packet.ToBytes(), status);
        public void Respond(IOutgoingMessage message, ResponseStatus status = ResponseStatus.Default) => Respond(message.Data, status);
        public void Respond(ResponseStatus status = ResponseStatus.Default) => Respond(new byte[0], status);
        public override string ToString() => $"[{OpCode}] {AsString()}";
    }

    public interface IPacketHandler
    {
        ushort OpCode { get; }
        void Handle(IIncomingMessage message);
    }

    public class PacketHandler : IPacketHandler
    {
        private readonly Action<IIncomingMessage> _handler;

        public PacketHandler(ushort opCode, Action<IIncomingMessage> handler)
        {
            OpCode = opCode;
            _handler = handler;
        }

        public ushort OpCode { get; }
        public void Handle(IIncomingMessage message) => _handler(message);
    }

    // What a peer and a client connection both offer for sending.
    public interface IMsgDispatcher
    {
        void SendMessage(IOutgoingMessage message, ResponseCallback responseCallback);
        void SendMessage(IOutgoingMessage message) => SendMessage(message, null);
        void SendMessage(ushort opCode) => SendMessage(MessageHelper.Create(opCode), null);
        void SendMessage(ushort opCode, ResponseCallback responseCallback) => SendMessage(MessageHelper.Create(opCode), responseCallback);
        void SendMessage(ushort opCode, string data, ResponseCallback responseCallback = null) => SendMessage(MessageHelper.Create(opCode, data), responseCallback);
        void SendMessage(ushort opCode, int data, ResponseCallback responseCallback = null) => SendMessage(MessageHelper.Create(opCode, data), responseCallback);
        void SendMessage(ushort opCode, byte[] data, ResponseCallback responseCallback = null) => SendMessage(MessageHelper.Create(opCode, data), responseCallback);
        void SendMessage(ushort opCode, ISerializablePacket packet, ResponseCallback responseCallback = null) => SendMessage(MessageHelper.Create(opCode, packet), responseCallback);
    }
}
