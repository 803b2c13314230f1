/*
 * Shakes the object briefly with coroutines that step its position and/or rotation away from a
 * captured start and back, one axis at a time. HandleJitter is the entry point: it skips
 * non-owners when online, picks world or local space from the serialized flags, and starts each
 * enabled routine either at once or through Utils.WaitAndPerform. Position and rotation routines
 * write different transform properties, so both can run together when both flags are set.
 */
using System.Collections;
using Unity.Netcode;
using UnityEngine;


public class Jitter : MonoBehaviour
{
    /// <summary>
    /// Only read when Utils.IsOnline is true; offline the ownership check is short-circuited and
    /// this field is never touched.
    /// </summary>
    [SerializeField] private NetworkObject _owner;

    [SerializeField] private bool _positionJitter;
    [SerializeField] private bool _rotationJitter;
    /// <summary>
    /// Selects localPosition/localRotation, which are relative to the parent, instead of world
    /// position/rotation; it applies to both kinds of jitter.
    /// </summary>
    [SerializeField] private bool _inLocalSpace;

    /// <summary>
    /// The delayed flag chooses between running the jitter now and handing it, together with 0.5,
    /// to Utils.WaitAndPerform.
    /// </summary>
    public void HandleJitter(bool delayed)
    {
        // Local function so both paths share one definition; position steps are 0.25 units and
        // rotation steps 5 degrees, each preceded by a 0.15 wait.
        void jitterAction()
        {
            if (_positionJitter)
            {
                if (_inLocalSpace)
                    StartCoroutine(LocalPositionJitterRoutine(0.25f, 0.15f));
                else
                    StartCoroutine(PositionJitterRoutine(0.25f, 0.15f));
            }

            if (_rotationJitter)
            {
                if (_inLocalSpace)
                    StartCoroutine(LocalRotationJitterRoutine(5, 0.15f));
                else
                    StartCoroutine(RotationJitterRoutine(5, 0.15f));
            }
        }

        // Online, only the peer that owns _owner starts the jitter; offline every call proceeds.
        if (Utils.IsOnline && !_owner.IsOwner) return;
        
        if (!delayed)
        {
            jitterAction();
            
            return;
        }
        
        Utils.WaitAndPerform(0.5f, jitterAction);
    }
  
    /// <summary>
    /// Captures the world position once, then writes start plus an offset at each step: +z, back,
    /// +x, back, +y, back. With delta 0.25 from (0,0,0) it visits (0,0,0.25), (0,0,0), (0.25,0,0),
    /// (0,0,0), (0,0.25,0), (0,0,0), with a delay wait before each. Because every write is based on
    /// the captured start, the object ends exactly there, overriding any other movement made while
    /// the routine runs.
    /// </summary>
    private IEnumerator PositionJitterRoutine(float delta, float delay)
    {
        var tr = transform;
        var pos = tr.position;
        var targetPosition = pos;

        // The first move comes only after one delay, not on the frame the coroutine starts.
        yield return Utils.WaitForSeconds(delay);
        targetPosition.z += delta;
        transform.position = targetPosition;
        Logger.Log($"Jitter; Moving {gameObject.name} to {targetPosition}");
        
        yield return Utils.WaitForSeconds(delay);
        targetPosition.z -= delta;
        transform.position = targetPosition;
        Logger.Log($"Jitter; Moving {gameObject.name} to {targetPosition}");
        
        yield return Utils.WaitForSeconds(delay);
        targetPosition.x += delta;
        transform.position = targetPosition;
        Logger.Log($"Jitter; Moving {gameObject.name} to {targetPosition}");
        
        yield return Utils.WaitForSeconds(delay);
        targetPosition.x -= delta;
        transform.position = targetPosition;
        Logger.Log($"Jitter; Moving {gameObject.name} to {targetPosition}");
        
        yield return Utils.WaitForSeconds(delay);
        targetPosition.y += delta;
        transform.position = targetPosition;
        Logger.Log($"Jitter; Moving {gameObject.name} to {targetPosition}");
        
        yield return Utils.WaitForSeconds(delay);
        targetPosition.y -= delta;
        transform.position = targetPosition;
        Logger.Log($"Jitter; Moving {gameObject.name} to {targetPosition}");
    }
    
    /// <summary>
    /// Same six-step sequence as PositionJitterRoutine but on localPosition, so the offsets follow
    /// the parent's axes and scale.
    /// </summary>
    private IEnumerator LocalPositionJitterRoutine(float delta, float delay)
    {
        var tr = transform;
        var pos = tr.localPosition;
        var targetPosition = pos;

        yield return Utils.WaitForSeconds(delay);
        targetPosition.z += delta;
        transform.localPosition = targetPosition;
        Logger.Log($"Jitter; Moving {gameObject.name} to {targetPosition}");
        
        yield return Utils.WaitForSeconds(delay);
        targetPosition.z -= delta;
        transform.localPosition = targetPosition;
        Logger.Log($"Jitter; Moving {gameObject.name} to {targetPosition}");
        
        yield return Utils.WaitForSeconds(delay);
        targetPosition.x += delta;
        transform.localPosition = targetPosition;
        Logger.Log($"Jitter; Moving {gameObject.name} to {targetPosition}");
        
        yield return Utils.WaitForSeconds(delay);
        targetPosition.x -= delta;
        transform.localPosition = targetPosition;
        Logger.Log($"Jitter; Moving {gameObject.name} to {targetPosition}");
        
        yield return Utils.WaitForSeconds(delay);
        targetPosition.y += delta;
        transform.localPosition = targetPosition;
        Logger.Log($"Jitter; Moving {gameObject.name} to {targetPosition}");
        
        yield return Utils.WaitForSeconds(delay);
        targetPosition.y -= delta;
        transform.localPosition = targetPosition;
        Logger.Log($"Jitter; Moving {gameObject.name} to {targetPosition}");
    }
    
    /// <summary>
    /// Works on the Euler angles of localRotation: y goes up by delta and back, then z, then x.
    /// Angles (0,90,0) with delta 5 become (0,95,0), (0,90,0), (0,90,5), (0,90,0), (5,90,0),
    /// (0,90,0). Each step rebuilds the rotation with Quaternion.Euler from the captured angles, so
    /// it ends at the start rotation.
    /// </summary>
    private IEnumerator LocalRotationJitterRoutine(float delta, float delay)
    {
        var tr = transform;
        var rot = tr.localRotation;
        var targetRotation = rot.eulerAngles;

        yield return Utils.WaitForSeconds(delay);
        targetRotation.y += delta;
        tr.localRotation = Quaternion.Euler(targetRotation);
        Logger.Log($"Jitter; Rotating {gameObject.name} to {targetRotation}");
        
        yield return Utils.WaitForSeconds(delay);
        targetRotation.y -= delta;
        tr.localRotation = Quaternion.Euler(targetRotation);
        Logger.Log($"Jitter; Rotating {gameObject.name} to {targetRotation}");
        
        yield return Utils.WaitForSeconds(delay);
        targetRotation.z += delta;
        tr.localRotation = Quaternion.Euler(targetRotation);
        Logger.Log($"Jitter; Rotating {gameObject.name} to {targetRotation}");
        
        yield return Utils.WaitForSeconds(delay);
        targetRotation.z -= delta;
        tr.localRotation = Quaternion.Euler(targetRotation);
        Logger.Log($"Jitter; Rotating {gameObject.name} to {targetRotation}");
        
        yield return Utils.WaitForSeconds(delay);
        targetRotation.x += delta;
        tr.localRotation = Quaternion.Euler(targetRotation);
        Logger.Log($"Jitter; Rotating {gameObject.name} to {targetRotation}");
        
        yield return Utils.WaitForSeconds(delay);
        targetRotation.x -= delta;
        tr.localRotation = Quaternion.Euler(targetRotation);
        Logger.Log($"Jitter; Rotating {gameObject.name} to {targetRotation}");
    }
    
    /// <summary>
    /// World-space twin of LocalRotationJitterRoutine, writing transform.rotation with the same
    /// axis order and the same return to the captured start.
    /// </summary>
    private IEnumerator RotationJitterRoutine(float delta, float delay)
    {
        var tr = transform;
        var rot = tr.rotation;
        var targetRotation = rot.eulerAngles;

        yield return Utils.WaitForSeconds(delay);
        targetRotation.y += delta;
        tr.rotation = Quaternion.Euler(targetRotation);
        Logger.Log($"Jitter; Rotating {gameObject.name} to {targetRotation}");
        
        yield return Utils.WaitForSeconds(delay);
        targetRotation.y -= delta;
        tr.rotation = Quaternion.Euler(targetRotation);
        Logger.Log($"Jitter; Rotating {gameObject.name} to {targetRotation}");
        
        yield return Utils.WaitForSeconds(delay);
        targetRotation.z += delta;
        tr.rotation = Quaternion.Euler(targetRotation);
        Logger.Log($"Jitter; Rotating {gameObject.name} to {targetRotation}");
        
        yield return Utils.WaitForSeconds(delay);
        targetRotation.z -= delta;
        tr.rotation = Quaternion.Euler(targetRotation);
        Logger.Log($"Jitter; Rotating {gameObject.name} to {targetRotation}");
        
        yield return Utils.WaitForSeconds(delay);
        targetRotation.x += delta;
        tr.rotation = Quaternion.Euler(targetRotation);
        Logger.Log($"Jitter; Rotating {gameObject.name} to {targetRotation}");
        
        yield return Utils.WaitForSeconds(delay);
        targetRotation.x -= delta;
        tr.rotation = Quaternion.Euler(targetRotation);
        Logger.Log($"Jitter; Rotating {gameObject.name} to {targetRotation}");
    }
}
