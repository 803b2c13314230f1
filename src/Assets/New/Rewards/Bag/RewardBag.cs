/*
 * A pickup that waits _delayBeforeMagnet seconds, then makes its Rigidbody kinematic and glides
 * toward the local player; it destroys itself on touching a layer in _mask.
 */
using UnityEngine;

public class RewardBag : MonoBehaviour
{
    [SerializeField] private LayerMask _mask;
    [SerializeField] private float _delayBeforeMagnet;
    [SerializeField] private float _lerpSpeed; 
    private const float _magnetTime = 1f;
    private Transform _target;
    private float _passedTime;
    private Vector3 _start;
    private Rigidbody _rb;
    private void Awake()
    {
        _rb = GetComponent<Rigidbody>();
    }

    private void Update()
    {
        if(_target == null) 
        {
            HandleDelay();

        } else
        {
            // _passedTime restarts at 0 when the target is set, so with _lerpSpeed 2 the bag
            // reaches the player after 0.5 s. Vector3.Lerp clamps values past 1, which keeps the
            // bag on the moving player.
            float lerp = _passedTime  * _lerpSpeed / _magnetTime;
            transform.position = Vector3.Lerp(_start, _target.position,lerp);
        }
        _passedTime += Time.deltaTime;
    }

    private void HandleDelay() 
    {
        if(_passedTime > _delayBeforeMagnet) 
        {
            _passedTime = 0f;
            _start = transform.position;
            _target = PlayerUtils.LocalPlayer.transform; 
            _rb.isKinematic = true;
        }
    }

    private void OnCollisionEnter(Collision other)
    {
        if (!Utils.HasLayer(_mask, other.gameObject.layer))
        {
            return;
        }
        Destroy(gameObject);
    }
}
