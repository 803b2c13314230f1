// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): RPC attributes and parameters (an RPC body runs where it is called, as on a host).
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{
    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
    }

    public class ServerRpcAttribute : RpcAttribute
    {
        public bool RequireOwnership = true;
    }

    public class ClientRpcAttribute : RpcAttribute
    {
    }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
    }

    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
    }
}
