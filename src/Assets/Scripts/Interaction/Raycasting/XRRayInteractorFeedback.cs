/*
 * Keeps this ray interactor's reach and its reticle's size in proportion to the root object's x
 * scale, and plays a clip when the controller's UI press activates. Awake stores the unscaled
 * distance and reticle scaling once. Update multiplies those stored bases every frame, so the
 * scaling never compounds.
 */
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class XRRayInteractorFeedback : MonoBehaviour
{

    public ActionBasedController _controller;

    public AudioSource _source;

    public AudioClip _clip;

    public bool useReticleActive;

    public XRInteractorReticleVisual _reticleVisual;

    private XRRayInteractor _interactor;


    private float _defaultRaycastDist;
    private float _defaultScaling;

    void Awake()
    {
        _interactor = GetComponent<XRRayInteractor>();

        _defaultRaycastDist = _interactor.maxRaycastDistance;
        _defaultScaling = _reticleVisual.prefabScalingFactor;
    }

    // Update is called once per frame
    void Update()
    {
        // Example: a stored distance of 10 with a root x scale of 0.5 gives 5. Only the x axis is
        // read, so a root scaled unevenly uses x alone.
        _interactor.maxRaycastDistance = _defaultRaycastDist * transform.root.localScale.x;
        _reticleVisual.maxRaycastDistance = _interactor.maxRaycastDistance;
        _reticleVisual.prefabScalingFactor = _defaultScaling * transform.root.localScale.x;
        
        // When set, the clip plays only on press frames where the reticle visual reports
        // reticleActive.
        if (useReticleActive)
        {
            if(_controller.uiPressInteractionState.activatedThisFrame && _reticleVisual.reticleActive)
		    {
			    _source.PlayOneShot(_clip); 
		    }
        }

        else if(_controller.uiPressInteractionState.activatedThisFrame)
		{
			_source.PlayOneShot(_clip);
		}
    }

}
