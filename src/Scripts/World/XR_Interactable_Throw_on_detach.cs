// script for Throwing object on detach
// in this case we have the curerent frame and the last frame after detach
// to figure out the direction we subtract the last frame with the current frame

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

public class XR_Interactable_Throw_on_detach : MonoBehaviour
{
    // public varaibles
    public float VelocityScale;
    public float AngularVelocityScale;

    // my stuff 
    private Rigidbody rb;
    private XRGrabInteractable interactable;
    private XRBaseInteractor interactor;
    private Vector3 lastTransform;
    /// <summary>
    /// Set by GetInteractor and cleared by ThrowOnDetach. While set, FixedUpdate records the
    /// interactor's position and rotation.
    /// </summary>
    private bool truck;

    // Throwing smoothing variables
    [SerializeField] private float _throwSmoothingDuration = 0.25f;
    [SerializeField] private AnimationCurve _throwSmoothingCurve = AnimationCurve.Linear(1f, 1f, 1f, 0f);
    /// <summary>
    /// The time and angular-velocity arrays form one ring buffer of 20 physics steps. A time of 0
    /// marks a slot not yet written since SmoothVelocityStart.
    /// </summary>
    private readonly float[] _throwSmoothingFrameTimes = new float[20]; // Cached array for velocity smoothing over a duration
    private readonly Vector3[] _throwSmoothingAngularVelocityFrames = new Vector3[20];
    private Quaternion _lastRotation;
    private int _throwSmoothingCurrentFrame;
    private const int _throwSmoothingFrameCount = 20;

    void Start()
    {
        interactable = GetComponent<XRGrabInteractable>();
        rb = GetComponent<Rigidbody>();
    }

    /// <summary>
    /// Call this on select, before ThrowOnDetach. It stores the interactor, clears the position
    /// history and starts the rotation buffer from the current attach rotation.
    /// </summary>
    public void GetInteractor()
    {
        if (interactable != null && interactable.selectingInteractor != null)
        {
            interactor = interactable.selectingInteractor;
            truck = true;
            _positions.Clear();
            SmoothVelocityStart();
        }
    }


    /// <summary>
    /// Holds at most the last 10 interactor positions. At a 0.02 s fixed step that covers about 0.2
    /// s.
    /// </summary>
    Queue<Vector3> _positions = new Queue<Vector3>();
    void FixedUpdate()
    {
        if (truck)
        {
            _positions.Enqueue(interactor.transform.position);

            if(_positions.Count > 10)
            {
                _positions.Dequeue();
            }

            SmoothVelocityUpdate();
        }
    }

    /// <summary>
    /// The linear throw is the displacement from the oldest queued position to the interactor's
    /// position now, not divided by time, so VelocityScale turns it into speed. Example: 0.3 m over
    /// the queue with a scale of 10 gives 3 m/s. With an empty queue nothing is thrown.
    /// </summary>
    public void ThrowOnDetach()
    {                
        if (_positions != null && _positions.Count > 0)
        {
            truck = false;
            lastTransform = _positions.Dequeue();
        
            Vector3 direction = interactor.transform.position - lastTransform;
            rb.velocity = direction * VelocityScale;

            Vector3 throwAngularVelocity = GetSmoothedVelocityValue(_throwSmoothingAngularVelocityFrames) * AngularVelocityScale;
            rb.angularVelocity = throwAngularVelocity;
        }
    }

    private void SmoothVelocityStart()
    {
        if(interactor == null) { return; }

        _lastRotation = interactor.attachTransform.rotation;
        Array.Clear(_throwSmoothingFrameTimes, 0, _throwSmoothingFrameTimes.Length);
        Array.Clear(_throwSmoothingAngularVelocityFrames, 0, _throwSmoothingAngularVelocityFrames.Length);
        _throwSmoothingCurrentFrame = 0;
    }

    private void SmoothVelocityUpdate()
    {
        if(interactor == null) { return; }

        _throwSmoothingFrameTimes[_throwSmoothingCurrentFrame] = Time.time;
        // This is the rotation since the previous step. DeltaAngle maps each Euler angle into
        // −180..180, so 350° counts as −10°. Dividing by deltaTime and converting gives rad/s.
        // Example: 2° in 0.02 s is 100°/s, about 1.745 rad/s.
        var frameRotation = interactor.attachTransform.rotation * Quaternion.Inverse(_lastRotation);
        _throwSmoothingAngularVelocityFrames[_throwSmoothingCurrentFrame] =
            new Vector3(Mathf.DeltaAngle(0, frameRotation.eulerAngles.x),
                Mathf.DeltaAngle(0, frameRotation.eulerAngles.y),
                Mathf.DeltaAngle(0, frameRotation.eulerAngles.z)) / Time.deltaTime * Mathf.Deg2Rad;
        // Wraps the write index, so after slot 19 the next sample overwrites slot 0.
        _throwSmoothingCurrentFrame = (_throwSmoothingCurrentFrame + 1) % _throwSmoothingFrameCount;
        _lastRotation = interactor.attachTransform.rotation;
    }

    /// <summary>
    /// Walks from the newest sample to the oldest and weights each by the curve at 1 −
    /// age/duration, clamped to 0..1. It stops at an unwritten slot, or after the first sample
    /// older than the duration, which is still counted. The result is the weighted mean, or zero
    /// when the total weight is 0.
    /// </summary>
    private Vector3 GetSmoothedVelocityValue(Vector3[] velocityFrames)
    {
        Vector3 smoothValue = new Vector3();
        float totalWeight = 0;
        for (int i = 0; i < _throwSmoothingFrameCount; i++)
        {
            // Example: with the write index at 3, i = 0 reads slot 2; with the index at 0, it
            // reads slot 19.
            int frameIndex = (_throwSmoothingCurrentFrame - i - 1 + _throwSmoothingFrameCount) % _throwSmoothingFrameCount;
            if (_throwSmoothingFrameTimes[frameIndex] == 0f)
            {
                break;
            }
            float timeProportion = (Time.time - _throwSmoothingFrameTimes[frameIndex]) / _throwSmoothingDuration;
            var frameWeight = _throwSmoothingCurve.Evaluate(Mathf.Clamp(1f - timeProportion, 0f, 1f));
            smoothValue += velocityFrames[frameIndex] * frameWeight;
            totalWeight += frameWeight;
            if (Time.time - _throwSmoothingFrameTimes[frameIndex] > _throwSmoothingDuration)
            {
                break;
            }
        }

        if (totalWeight > 0f)
        {
            return smoothValue / totalWeight;
        }

        return Vector3.zero;
    }
}
