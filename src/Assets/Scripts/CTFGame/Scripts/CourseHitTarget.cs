/*
 * Raises `_hitEvent` with true the first time an object on the PaintBall layer collides with this
 * target. Later hits are ignored until ResetValues re-arms it.
 */
using UnityEngine;

public class CourseHitTarget : MonoBehaviour
{
    [SerializeField]
    private GameEvent _hitEvent;

    private bool _isHit;

    private int _paintballLayer;

    private void Awake()
    {
        _paintballLayer = LayerMask.NameToLayer("PaintBall");
    }

    private void OnCollisionEnter(Collision collision)
    {
        if(collision.gameObject.layer != _paintballLayer)
        {
            return;
        }
        if(_isHit)
        {
            return;
        }
        _isHit = true;
        _hitEvent.Raise(true);
    }

    public void ResetValues()
    {
        _isHit = false;
    }
}
