/*
 * Forwards each player whose root collider enters this trigger to the PlayerEntered listeners set
 * in the inspector.
 */
using UnityEngine;
using UnityEngine.Events;

public class TeleportTrigger : MonoBehaviour
{
    public UnityEvent<Player> PlayerEntered;

    private void OnTriggerEnter(Collider other)
    {
        if (other.TryGetComponent(out RootCollider player))
        {
            PlayerEntered?.Invoke(player.Player);
        }
    }
}
