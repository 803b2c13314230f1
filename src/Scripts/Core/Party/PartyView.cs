/*
 * Drives a fixed list of player slots from the PlayerParty singleton's synced data. Slots fill in
 * order from the party's player list, and any extra slots are hidden. Every slot is hidden when
 * the master connection closes. Kick and leave presses are passed on to PlayerParty, which decides
 * whether to act on them.
 */
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using UnityEngine;

public class PartyView : MonoBehaviour
{
    [SerializeField] private List<PartyPlayerView> _views = new List<PartyPlayerView>();

    private void Awake()
    {
        Mst.Connection.OnConnectionCloseEvent += OnConnectionClosed;

        for (int i = 0; i < _views.Count; i++)
        {
            _views[i].KickBtnPressed += OnKickBtnPressed;
        }
    }

    private void OnDestroy()
    {
        Mst.Connection.OnConnectionCloseEvent -= OnConnectionClosed;

        for (int i = 0; i < _views.Count; i++)
        {
            _views[i].KickBtnPressed -= OnKickBtnPressed;
        }
    }

    private void OnConnectionClosed()
    {
        for (int i = 0; i < _views.Count; i++)
        {
            _views[i].gameObject.SetActive(false);
        }
    }

    public void OnPartySceneLoaded()
    {
        // Waits until the party has an id, because Players reads the packet that only a sync
        // provides.
        if (PlayerParty.ExistsAndInitialized)
        {
            OnPlayerPartySynced();
        }
    }

    public void OnPlayerPartySynced()
    {
        bool isHost = PlayerParty.Instance.IsHost;

        for (int i = 0; i < _views.Count; i++)
        {
            // Example: with three players and five slots, slots 3 and 4 are hidden.
            if (i >= PlayerParty.Instance.PlayersCount)
            {
                _views[i].gameObject.SetActive(false);
            }
            else
            {
                PartyPeerInfoPacket packet = PlayerParty.Instance.Players[i];

                if (_views[i].gameObject.activeInHierarchy == false)
                    _views[i].gameObject.SetActive(true);

                // Init runs on every sync, so the nickname, the indicators and the kick-button
                // state refresh even for slots that are already visible.
                _views[i].Init(packet.Id, packet.Nickname, packet.IsHost == 1, packet.Reconnecting == 1, isHost);
            }
        }
    }

    private void OnKickBtnPressed(int targetId)
    {
        PlayerParty.Instance.Kick(targetId);
    }

    public void OnLeaveBtnPressed()
    {
        PlayerParty.Instance.Leave();
    }
}
