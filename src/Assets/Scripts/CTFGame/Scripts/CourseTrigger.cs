/*
 * When a Player-layer collider leaves this trigger, decides which side it left by. The side nearer
 * the enter point fires EnterHappened, but only if this is not an exit trigger. Otherwise
 * ExitHappened fires, carrying the `_isExit` flag. Equal distances count as the exit side.
 */
using UnityEngine;
using UnityEngine.Events;

public class CourseTrigger : MonoBehaviour
{
    [SerializeField]
    private bool _isExit;

    [SerializeField]
    private Transform _enterPoint;

    [SerializeField]
    private Transform _exitPoint;

    public event UnityAction EnterHappened;

    public event UnityAction<bool> ExitHappened;

    private int _playerLayer;

    private void Awake()
    {
        _playerLayer = LayerMask.NameToLayer("Player");
    }

    private void OnTriggerExit(Collider other)
    {
        if(other.gameObject.layer != _playerLayer)
        {
            return;
        }
        float distanceToEnter = Vector3.Distance(other.transform.position, _enterPoint.position);
        float distanceToExit = Vector3.Distance(other.transform.position, _exitPoint.position);
        if (distanceToEnter < distanceToExit)
        {
            if(!_isExit)
            {
                EnterHappened?.Invoke();
            }
        }
        else
        {
            ExitHappened?.Invoke(_isExit);
        }
    }
}
