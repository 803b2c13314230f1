/*
 * Shows one party member in a UI slot: the nickname, a host indicator and a reconnection
 * indicator, and a kick button that reports the member's id when pressed.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class PartyPlayerView : MonoBehaviour
{
    public event UnityAction<int> KickBtnPressed;

    [SerializeField] private TMP_Text _nickView;
    [SerializeField] private Image _reconnectionIndicator;
    [SerializeField] private Image _hostIndicator;
    [SerializeField] private Button _kickBtn;

    private int _id;

    public void Init(int id, string nick, bool isHost, bool reconnecting, bool localIsHost)
    {
        _id = id;
        _nickView.text = nick;
        // The kick button is usable only when the local player is host and this slot is not the
        // host, so a host cannot kick itself.
        _kickBtn.interactable = localIsHost && !isHost;
        UpdateState(isHost, reconnecting);
    }

    public void UpdateState(bool isHost, bool reconnecting)
    {
        UpdateHostState(isHost);
        UpdateReconnectingState(reconnecting);
    }

    private void UpdateHostState(bool state)
    {
        _hostIndicator.gameObject.SetActive(state);
    }

    private void UpdateReconnectingState(bool state)
    {
        _reconnectionIndicator.gameObject.SetActive(state);
    }

    public void OnKickBtnPressed()
    {
        // Sends the id stored by the most recent Init call.
        KickBtnPressed?.Invoke(_id);
    }
}
