// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): NetworkObject, NetworkBehaviour and NetworkObjectReference.
using System;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        public bool DontDestroyWithOwner;
        [NonSerialized] private NetworkManager _manager;
        [NonSerialized] private bool _isSpawned, _isPlayerObject;
        [NonSerialized] private ulong _id, _owner;
        [NonSerialized] private string _prefab;

        public NetworkManager NetworkManager => _manager ? _manager : NetworkManager.Singleton;
        public ulong NetworkObjectId => _id;
        public ulong OwnerClientId => _owner;
        public bool IsSpawned => _isSpawned;
        public bool IsPlayerObject => _isPlayerObject;
        public bool IsOwner => NetworkManager && _owner == NetworkManager.LocalClientId;
        public bool IsLocalPlayer => _isPlayerObject && IsOwner && NetworkManager.IsClient;
        public bool IsOwnedByServer => _owner == 0;

        internal NetworkBehaviour[] Behaviours => GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.NetworkObject == this).ToArray();

        public void Spawn(bool destroyWithScene = false) => SpawnInternal(0, false, destroyWithScene);

        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) => SpawnInternal(clientId, false, destroyWithScene);

        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => SpawnInternal(clientId, true, destroyWithScene);

        // A dynamically spawned root object that is not destroyed with its scene persists scene changes (kept in DontDestroyOnLoad).
        private void SpawnInternal(ulong owner, bool player, bool destroyWithScene)
        {
            var manager = NetworkManager.Singleton?.Server;
            if (manager == null) throw new NotServerException("Only the server can spawn NetworkObjects.");
            if (_isSpawned) throw new SpawnStateException("Object is already spawned.");
            _manager = manager;
            _id = manager._nextObjectId++;
            _owner = owner;
            _isSpawned = true;
            if (!destroyWithScene && transform.parent == null) DontDestroyOnLoad(gameObject);
            manager.SpawnManager.SpawnedObjects[_id] = this;
            if (player && manager.ConnectedClients.TryGetValue(owner, out var client))
            {
                _isPlayerObject = true;
                client.PlayerObject = this;
            }
            manager.SendToRemotes(new object[] { "spawn", Describe() });
            foreach (var b in Behaviours) b.OnNetworkSpawn();
        }

        // What a client in another build needs to spawn its copy: id, prefab (the instance's name less "(Clone)"), owner, player.
        internal object[] Describe()
        {
            if (_prefab == null)
                for (_prefab = gameObject.name; _prefab.EndsWith("(Clone)");) _prefab = _prefab.Substring(0, _prefab.Length - 7);
            return new object[] { _id, _prefab, _owner, _isPlayerObject };
        }

        // The copy in a client of another build (NGO's client-side spawn): OnNetworkSpawn runs there as a client's.
        internal void SpawnReplica(NetworkManager manager, ulong id, ulong owner, bool player)
        {
            _manager = manager;
            _id = id;
            _owner = owner;
            _isSpawned = true;
            _isPlayerObject = player;
            if (transform.parent == null) DontDestroyOnLoad(gameObject);
            manager.SpawnManager.SpawnedObjects[_id] = this;
            if (player && owner == manager.LocalClientId && manager.LocalClient != null) manager.LocalClient.PlayerObject = this;
            foreach (var b in Behaviours)
                try { b.OnNetworkSpawn(); }
                catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Unlike NGO, which throws NotServerException when a client despawns an object, this stub
        /// has no server check.
        /// </summary>
        public void Despawn(bool destroy = true)
        {
            if (!_isSpawned) return;
            Unregister();
            if (destroy) Destroy(gameObject);
        }

        private void Unregister()
        {
            _isSpawned = false;
            _manager.SpawnManager.SpawnedObjects.Remove(_id);
            _manager.SendToRemotes(new object[] { "despawn", _id });
            if (_isPlayerObject && _manager.ConnectedClients.TryGetValue(_owner, out var client) && client.PlayerObject == this) client.PlayerObject = null;
            _isPlayerObject = false;
            foreach (var b in Behaviours) b.OnNetworkDespawn();
        }

        /// <summary>
        /// Unlike NGO, which throws NotServerException when this is called outside the server, this
        /// stub has no server check and tells no other build of the change; it only swaps the owner
        /// and raises the ownership callbacks in this build.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId)
        {
            if (!_isSpawned) throw new SpawnStateException("Object is not spawned.");
            var previous = _owner;
            if (previous == newOwnerClientId) return;
            var local = NetworkManager.LocalClientId;
            _owner = newOwnerClientId;
            foreach (var b in Behaviours)
            {
                if (previous == local) b.OnLostOwnership();
                if (newOwnerClientId == local) b.OnGainedOwnership();
                b.OnOwnershipChanged(previous, newOwnerClientId);
            }
        }

        public void RemoveOwnership() => ChangeOwnership(NetworkManager.ServerClientId);

        /// <summary>
        /// Unlike NGO, which also requires the server and a spawned parent NetworkObject and then
        /// syncs the new parent, this stub accepts a null parent or any parent with a NetworkObject
        /// on it or above it, and moves the transform only in this build.
        /// </summary>
        public bool TrySetParent(Transform parent, bool worldPositionStays = true)
        {
            if (!_isSpawned || parent != null && !parent.GetComponentInParent<NetworkObject>()) return false;
            transform.SetParent(parent, worldPositionStays);
            return true;
        }

        public bool TrySetParent(NetworkObject parent, bool worldPositionStays = true) => TrySetParent(parent ? parent.transform : null, worldPositionStays);

        private void OnDestroy()
        {
            if (_isSpawned) Unregister();
        }
    }

    public class NotServerException : Exception
    {
        public NotServerException(string message) : base(message) { }
    }

    public class SpawnStateException : Exception
    {
        public SpawnStateException(string message) : base(message) { }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] private NetworkObject _networkObject;

        public NetworkObject NetworkObject => _networkObject ? _networkObject : _networkObject = GetComponentInParent<NetworkObject>(true);
        public NetworkManager NetworkManager => NetworkObject ? NetworkObject.NetworkManager : NetworkManager.Singleton;
        public bool IsServer => NetworkManager && NetworkManager.IsServer;
        public bool IsClient => NetworkManager && NetworkManager.IsClient;
        public bool IsHost => NetworkManager && NetworkManager.IsHost;
        public bool IsOwner => NetworkObject && NetworkObject.IsOwner;
        public bool IsLocalPlayer => NetworkObject && NetworkObject.IsLocalPlayer;
        public bool IsOwnedByServer => NetworkObject && NetworkObject.IsOwnedByServer;
        public bool IsSpawned => NetworkObject && NetworkObject.IsSpawned;
        public ulong OwnerClientId => NetworkObject ? NetworkObject.OwnerClientId : 0;
        public ulong NetworkObjectId => NetworkObject ? NetworkObject.NetworkObjectId : 0;
        public ushort NetworkBehaviourId => (ushort)Array.IndexOf(NetworkObject.Behaviours, this);

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnGainedOwnership() { }
        public virtual void OnLostOwnership() { }
        protected internal virtual void OnOwnershipChanged(ulong previous, ulong current) { }
        public virtual void OnDestroy() { }
    }

    public struct NetworkObjectReference : IEquatable<NetworkObjectReference>
    {
        public NetworkObjectReference(NetworkObject networkObject)
        {
            // A null argument gives ArgumentException here, unlike NGO, which throws
            // ArgumentNullException for it; that is a subclass, so code catching ArgumentException
            // behaves the same.
            if (!networkObject || !networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from a spawned NetworkObject.");
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public NetworkObjectReference(GameObject gameObject) : this(gameObject ? gameObject.GetComponent<NetworkObject>() : null) { }

        public ulong NetworkObjectId { get; set; }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            var manager = networkManager ? networkManager : NetworkManager.Singleton;
            return manager && manager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject);
        }

        public bool Equals(NetworkObjectReference other) => NetworkObjectId == other.NetworkObjectId;
        public override bool Equals(object obj) => obj is NetworkObjectReference r && Equals(r);
        public override int GetHashCode() => NetworkObjectId.GetHashCode();

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
        public static implicit operator NetworkObjectReference(GameObject gameObject) => new NetworkObjectReference(gameObject);
        public static implicit operator NetworkObject(NetworkObjectReference reference) => reference.TryGet(out var o) ? o : null;
        public static implicit operator GameObject(NetworkObjectReference reference) => reference.TryGet(out var o) ? o.gameObject : null;
    }
}
