/*
 * Opens a locker when a player's root collider enters and asks the server, through that player's
 * network object, to spawn a marker at _markerSpawnPoint. Only the most recent player to enter
 * closes it again on exit.
 */
using UnityEngine;

public class TeamLocker : MonoBehaviour
{
    [SerializeField] private Animator _lockerAnimator;
    [SerializeField] private Transform _markerSpawnPoint;
    private Player _playerInTrigger;

    private void OnTriggerEnter(Collider other)
    {
        if (other.TryGetComponent(out RootCollider player))
        {
            Logger.Log("In locker OnTriggerEnter");
            _playerInTrigger = player.Player;
            _lockerAnimator.SetTrigger("Open");
            player.Player.Network.SpawnMarkerServerRpc(_markerSpawnPoint.position);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.TryGetComponent(out RootCollider player))
        {
            if (player.Player != _playerInTrigger)
                return;

            _lockerAnimator.SetTrigger("Close");
        }
    }
}
