/*
 * A button in a team's start area that can be pressed once per round, and only by a living member
 * of another team. Trigger entry goes down a server or client path. Both require the button to be
 * active and not yet pressed this round, the collider to be on a masked layer, and a living Player
 * on the collider's root whose team differs from the area's. The client path plays the animation
 * and sound for any such player, but only for the local player does it raise the objective event
 * and report the press over the network. The server path, and the client path for the local
 * player, then mark the button pressed and raise Pressed until ResetState clears the flag.
 */
using UnityEngine;
using UnityEngine.Events;

public class TeamButton : MonoBehaviour
{
    [SerializeField] private StartArea _startArea;
    [SerializeField] private LayerMask _layerMask;
    [SerializeField] private AudioSource _audioSource;
    [SerializeField] private Animator _animator;
    [SerializeField] private GameEvent _localObjectiveCompleted;

    /// <summary>
    /// Starts as pressed, so touches are ignored until ResetState runs.
    /// </summary>
    private bool _pressedThisRound = true;
    private bool _active;

    public bool PressedThisRound { get => _pressedThisRound; }

    public event UnityAction Pressed;

    private void OnTriggerEnter(Collider other)
    {
        if (Utils.IsServer)
        {
            OnTriggerEnterServer(other);
        }
        else
        {
            OnTriggerEnterClient(other);
        }
    }

    private void OnTriggerEnterServer(Collider other)
    {
        if (!_active)
        {
            return;
        }

        if (_pressedThisRound)
        {
            return;
        }

        Logger.Log($"Button {gameObject.name} OnTriggerEnter; Collider from: {other.gameObject.name}; Collider layer: {other.gameObject.layer}");

        if (_layerMask.HasLayer(other.gameObject.layer))
        {
            Logger.Log($"Button {gameObject.name} layerMask check passed!");

            if (other.transform.root.TryGetComponent(out Player player))
            {
                Logger.Log($"Button {gameObject.name} got player from entered collider! Player Alive: {player.Alive}; Player team: {player.TeamName}; Start Area team: {_startArea.Team}");

                if (!player.Alive)
                {
                    return;
                }

                if (player.TeamName != _startArea.Team)
                {
                    Logger.Log($"Player {player.OwnerClientId} from team {player.TeamName} pressed a button");

                    Play(player, true);
                }
            }
        }
    }

    private void OnTriggerEnterClient(Collider other)
    {
        if (!_active)
        {
            return;
        }

        if (_pressedThisRound)
        {
            return;
        }

        if (_layerMask.HasLayer(other.gameObject.layer) && other.transform.root.TryGetComponent(out Player player))
        {
            if (!player.Alive)
            {
                return;
            }

            if (player.TeamName != _startArea.Team)
            {
                Play(player, false);
            }
        }
    }

    [ContextMenu("Play")]
    public void Play(Player player, bool isServer)
    {
        // On a client, presses by non-local players stop after the feedback, leaving the button
        // still pressable this round on that client.
        if (!isServer)
        {
            _animator.SetTrigger("Pressed");
            _audioSource.Play();

            if (!player.IsLocalPlayer)
            {
                return;
            }

            _localObjectiveCompleted.Raise(true);

            player.Network.TeamButtonPress(_startArea.Team);
        }

        _pressedThisRound = true;
        Pressed?.Invoke();
    }

    public void ResetState()
    {
        _pressedThisRound = false;
    }

    public void Activate()
    {
        _active = true;
    }

    public void Deactivate()
    {
        _active = false;
    }
}
