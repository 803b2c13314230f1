/*
 * Turns trigger enter and exit events from colliders that carry a RootCollider into PlayerEntered
 * and PlayerExited events for that collider's Player; other colliders are ignored.
 */
using UnityEngine;
using UnityEngine.Events;

public class RoundBorders : MonoBehaviour
{
    public event UnityAction<Player> PlayerEntered;
    public event UnityAction<Player> PlayerExited;
    
    public void OnTriggerEnter(Collider other)
    {
        if(other.TryGetComponent(out RootCollider rootCollider))
        {
            PlayerEntered?.Invoke(rootCollider.Player);
        }
    }

    public void OnTriggerExit(Collider other)
    {
        if(other.TryGetComponent(out RootCollider rootCollider))
        {
            PlayerExited?.Invoke(rootCollider.Player);
        }
    }
}
