/*
 * While the marker is selected, each physics step pushes its rigidbody toward the grabbing
 * interactor and then adds the velocity of the rigidbody on the interactor's root. Select enter
 * records that rigidbody and the interactor transform; select exit stops the loop.
 */
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class MarkerVelocityFixer : MonoBehaviour
{
    [SerializeField]
    private Rigidbody _rb;

    [SerializeField]
    private float _dvd;

    private bool _active;

    private Rigidbody _playerRb;

    private Transform _target;
    private float _factor;

    public void OnSelectEnter(SelectEnterEventArgs args)
    {
        _playerRb = args.interactor.transform.root.GetComponent<Rigidbody>();
        _target = args.interactor.transform;

        _active = true;
    }

    public void OnSelectExit(SelectExitEventArgs args)
    {
        _active = false;
    }

    private void FixedUpdate()
    {
        if (!_active)
        {
            return;
        }

        Logger.Log($"Player velocity: {_playerRb.velocity.magnitude}; Marker velocity: {_rb.velocity.magnitude}");

        // This is the velocity that would reach the target in one step. A 0.05 m gap at 0.02 s
        // gives 2.5 m/s.
        var velocity = (_target.position - transform.position) / Time.deltaTime;

        // _dvd divides the correction: 1 closes the whole gap in one step, while 5 closes a fifth
        // per step.
        _rb.AddForce((velocity - _rb.velocity) / _dvd, ForceMode.VelocityChange) ;
        _rb.velocity += _playerRb.velocity;
    }
}
