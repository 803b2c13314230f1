/*
 * Draws a line from the origin transform halfway to the XR ray interactor's end point, shown only
 * while the reticle visual is active. When the serialized flag is off, the component disables
 * itself in Awake, so Update never runs.
 */
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class RayInteractorLine : MonoBehaviour
{
    [SerializeField] private bool _active;
    [SerializeField] private LineRenderer _lineRenderer;
    [SerializeField] private Transform _origin;
    private XRRayInteractor _interactor;
    private XRInteractorReticleVisual _xrInteractorReticle;

    private void Awake()
    {
        if (_active == false)
        {
            enabled = false;
            return;
        }

        // Both components must sit on the same object, because Update reads them without null
        // checks.
        _interactor = GetComponent<XRRayInteractor>();
        _xrInteractorReticle = GetComponent<XRInteractorReticleVisual>();
    }

    private void Update()
    {
        if (_xrInteractorReticle.reticleActive == false)
        {
            _lineRenderer.enabled = false;
            return;
        }
        _lineRenderer.enabled = true;

        _lineRenderer.SetPosition(0, _origin.position);

        // This is the midpoint: an origin at (0,0,0) and an end at (0,0,4) put the second point at
        // (0,0,2).
        Vector3 newVec = _origin.position + (_interactor.rayEndPoint - _origin.position) * 0.5f;
        _lineRenderer.SetPosition(1, newVec);
    }
}
