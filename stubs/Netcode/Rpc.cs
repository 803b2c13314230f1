// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): RPC attributes and parameters (an RPC body runs where it is called, as on a host;
// in a client of another build, a [ServerRpc] is sent to the server build instead, through a Harmony prefix).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using HarmonyLib;
using UnityEngine;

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

    // A [ServerRpc] called in a build whose NetworkManager is a client of another build: its arguments are written and sent
    // to the server build, which runs the method on its object with ServerRpcParams.Receive.SenderClientId set.
    internal static class RpcForwarding
    {
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static bool _installed;

        internal static void Install()
        {
            if (_installed) return;
            _installed = true;
            var harmony = new Harmony("netcode.serverrpc");
            var prefix = new HarmonyMethod(typeof(RpcForwarding).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static));
            foreach (var assembly in AssemblyLoadContext.GetLoadContext(typeof(RpcForwarding).Assembly).Assemblies)
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types.Where(t => typeof(NetworkBehaviour).IsAssignableFrom(t) && !t.ContainsGenericParameters))
                    foreach (var method in type.GetMethods(All).Where(m => !m.IsAbstract && !m.ContainsGenericParameters && m.IsDefined(typeof(ServerRpcAttribute))))
                        harmony.Patch(method, prefix);
            }
        }

        private static bool Prefix(NetworkBehaviour __instance, object[] __args, MethodBase __originalMethod)
        {
            var manager = __instance.NetworkManager;
            if (manager && manager.RunOnServer(sender =>
            {
                if (__originalMethod.GetCustomAttribute<ServerRpcAttribute>().RequireOwnership && __instance.OwnerClientId != sender)
                {
                    Debug.LogError($"[Netcode] {__originalMethod.Name}: only the owner can invoke a ServerRpc that requires ownership");
                    return;
                }
                var parameters = __originalMethod.GetParameters();
                for (var i = 0; i < parameters.Length; i++)
                    if (parameters[i].ParameterType == typeof(ServerRpcParams)) __args[i] = Read(null, typeof(ServerRpcParams), sender);
                try { __originalMethod.Invoke(__instance, __args); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            })) return false;
            if (!manager || !manager.IsRemoteClient) return true;
            if (!__instance.IsSpawned) Debug.LogError($"[Netcode] {__originalMethod.Name}: RPCs can only be sent from a spawned NetworkObject");
            else if (__originalMethod.GetCustomAttribute<ServerRpcAttribute>().RequireOwnership && !__instance.IsOwner)
                Debug.LogError($"[Netcode] {__originalMethod.Name}: only the owner can invoke a ServerRpc that requires ownership");
            else
                try
                {
                    var stream = new MemoryStream();
                    var writer = new BinaryWriter(stream);
                    var parameters = __originalMethod.GetParameters();
                    for (var i = 0; i < parameters.Length; i++) Write(writer, parameters[i].ParameterType, __args[i]);
                    manager.SendToServer(new object[] { "rpc", __instance.NetworkObjectId, (int)__instance.NetworkBehaviourId, __originalMethod.Name, stream.ToArray() });
                }
                catch (NotSupportedException e) { Debug.LogException(e); }
            return false;
        }

        internal static void Invoke(NetworkBehaviour behaviour, string name, byte[] data, ulong sender)
        {
            MethodInfo method = null;
            for (var t = behaviour.GetType(); method == null && t != null; t = t.BaseType)
                method = t.GetMethods(All).FirstOrDefault(m => m.Name == name && m.IsDefined(typeof(ServerRpcAttribute)));
            var reader = new BinaryReader(new MemoryStream(data));
            var args = method.GetParameters().Select(p => Read(reader, p.ParameterType, sender)).ToArray();
            try { method.Invoke(behaviour, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        private static void Write(BinaryWriter w, Type type, object value)
        {
            switch (value)
            {
                case ServerRpcParams _: return;
                case bool v: w.Write(v); return;
                case string v: w.Write(v ?? string.Empty); return;
                case Vector3 v: w.Write(v.x); w.Write(v.y); w.Write(v.z); return;
                case Quaternion v: w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); return;
                case NetworkObjectReference v: w.Write(v.NetworkObjectId); return;
                case INetworkSerializable v:
                    var serializer = new BufferSerializerWriter();
                    v.NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(serializer));
                    var bytes = serializer.ToArray();
                    w.Write(bytes.Length);
                    w.Write(bytes);
                    return;
                case Array v:
                    w.Write(v.Length);
                    foreach (var e in v) Write(w, type.GetElementType(), e);
                    return;
            }
            if (type.IsEnum) type = Enum.GetUnderlyingType(type);
            if (type == typeof(string)) w.Write(string.Empty);
            else if (type.IsArray) w.Write(0);
            else if (type == typeof(float)) w.Write((float)value);
            else if (type == typeof(double)) w.Write((double)value);
            else if (type == typeof(ulong)) w.Write(Convert.ToUInt64(value));
            else if (type.IsPrimitive) w.Write(Convert.ToInt64(value));
            else if (type.Namespace == "Unity.Collections" && type.Name.StartsWith("FixedString")) w.Write(value.ToString());
            else throw new NotSupportedException($"[Netcode] An RPC argument of type {type} can't be sent");
        }

        private static object Read(BinaryReader r, Type type, ulong sender)
        {
            if (type == typeof(ServerRpcParams)) return new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = sender } };
            if (type == typeof(bool)) return r.ReadBoolean();
            if (type == typeof(string)) return r.ReadString();
            if (type == typeof(Vector3)) return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (type == typeof(Quaternion)) return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (type == typeof(NetworkObjectReference)) return new NetworkObjectReference { NetworkObjectId = r.ReadUInt64() };
            if (typeof(INetworkSerializable).IsAssignableFrom(type))
            {
                var value = (INetworkSerializable)Activator.CreateInstance(type, true);
                value.NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(r.ReadBytes(r.ReadInt32()))));
                return value;
            }
            if (type.IsArray)
            {
                var array = Array.CreateInstance(type.GetElementType(), r.ReadInt32());
                for (var i = 0; i < array.Length; i++) array.SetValue(Read(r, type.GetElementType(), sender), i);
                return array;
            }
            if (type.IsEnum) return Enum.ToObject(type, Read(r, Enum.GetUnderlyingType(type), sender));
            if (type == typeof(float)) return r.ReadSingle();
            if (type == typeof(double)) return r.ReadDouble();
            if (type == typeof(ulong)) return r.ReadUInt64();
            if (type.IsPrimitive) return Convert.ChangeType(r.ReadInt64(), type);
            return Activator.CreateInstance(type, r.ReadString());
        }
    }
}
