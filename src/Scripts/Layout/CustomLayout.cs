/*
 * Rebuilds a saved layout of units in the scene. Offline, Init takes the layout held by
 * PlayerLayout and places it at once. Online, Init on the server keeps the game mode's
 * CustomLayoutServer; when the network object spawns, each instance where Utils.IsOnline holds
 * asks the server through an RPC. The server answers only the asking client with the stored JSON
 * pieces, which the client joins, deserializes and then places through Load.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

public class CustomLayout : NetworkBehaviour
{
    [SerializeField] private LayoutUnits _layoutUnits;

    private const string _logStart = "[CustomLayout]";
    private Transform _container;
    private Layout _layout;
    private CustomLayoutServer _serverLayout;

    public void Init()
    {
        if (Utils.IsOffline)
        {
            if (PlayerLayout.ExistsAndLoaded)
            {
                _layout = PlayerLayout.Instance.Layout;
                Load();
            }
        }
        else
        {
            if (Utils.IsServer && ObjectsRegistry.TryGetObjectOfType(typeof(Game), out MonoBehaviour go))
            {
                // Only the server keeps this reference, because only the server answers
                // RequestLayoutServerRpc with its Parts.
                _serverLayout = ((Game)go).GameMode.CustomLayout;
                Logger.Log($"{_logStart} Server Initialized!");
            }
        }
    }

    public override void OnNetworkSpawn()
    {
        Logger.Log($"{_logStart} OnNetworkSpawn");

        if (Utils.IsOnline)
        {
            Logger.Log($"{_logStart} Requesting layout from server");
            RequestLayoutServerRpc(Utils.LocalClientId);
        }

        base.OnNetworkSpawn();
    }

    /// <summary>
    /// RequireOwnership = false lets any client call this, not just the owner of the network
    /// object.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void RequestLayoutServerRpc(ulong sender)
    {
        if (NetworkManager == null || !NetworkManager.IsListening) return;

        Logger.Log($"{_logStart} {nameof(RequestLayoutServerRpc)} Sender: {sender}");

        // Targets the reply at the sender id alone, so clients that already have the layout do not
        // build it again.
        var rpcParams = new ClientRpcParams()
        {
            Send = new ClientRpcSendParams { TargetClientIds = new ulong[] { sender } },
        };

        if (Utils.HasClients) SendToClientRpc(_serverLayout.Parts, rpcParams);
    }

    [ClientRpc]
    private void SendToClientRpc(FixedString4096Bytes[] parts, ClientRpcParams rpcParams = default)
    {
        if (NetworkManager == null || !NetworkManager.IsListening) return;

        Logger.Log($"{_logStart} {nameof(SendToClientRpc)}");

        BuildLayout(parts);
        Load();
    }

    /// <summary>
    /// The JSON text arrives split across fixed-capacity strings and is joined in array order, so
    /// the pieces must keep their order. For example, parts {"{\"Environment\":",
    /// "\"A\",\"Units\":[...]}"} join back into one document.
    /// </summary>
    private void BuildLayout(FixedString4096Bytes[] parts)
    {
        string layoutTxt = string.Empty;

        for (int i = 0; i < parts.Length; i++)
        {
            layoutTxt += parts[i].ToString();
        }

        var serializer = JsonSerializer.Create();

        using var sr = new StringReader(layoutTxt);
        using var jr = new JsonTextReader(sr);

        _layout = serializer.Deserialize<Layout>(jr);
    }

    private void Load()
    {
        // A null or unit-less layout logs an error and returns before a container is made, so
        // nothing is created.
        if (_layout == null || _layout.Units.Count == 0)
        {
            Logger.LogError($"{_logStart} Layout is null or empty. Can't load!", this);
            return;
        }

        // Every successful call makes a new "Bunkers" object, so two calls leave two containers
        // with copies of the units.
        InitContainer();

        for (int i = 0; i < _layout.Units.Count; i++)
        {
            var unit = _layoutUnits.GetUnitByType(_layout.Units[i].Type);
            var pos = new Vector3(_layout.Units[i].Pos.X, _layout.Units[i].Pos.Y, _layout.Units[i].Pos.Z);
            // The stored quaternion components are used as they are, rounded to two decimals by
            // the editor, and are not renormalized.
            var rot = new Quaternion(_layout.Units[i].Rot.X, _layout.Units[i].Rot.Y, _layout.Units[i].Rot.Z, _layout.Units[i].Rot.W);

            Instantiate(unit, pos, rot, _container);
        }

        Logger.Log($"{_logStart} Custom layout successfully loaded");
    }

    private void InitContainer()
    {
        var container = new GameObject();
        container.name = "Bunkers";
        _container = container.transform;
    }
}
