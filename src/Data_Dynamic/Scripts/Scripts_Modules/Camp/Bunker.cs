/*
 * Plays a short shader ripple on the renderer's material when a Paintball hits, or when
 * RunHitReaction is called directly. Property ids are cached in Awake. Each hit restarts a
 * coroutine that sets the focal point and magnification, fades _WrinklesStrength from 1 to 0 over
 * 0.2 s, and then clears magnification.
 */
using System.Collections;
using UnityEngine;

public class Bunker : MonoBehaviour
{
    [SerializeField] private MeshRenderer _renderer;
    [SerializeField] private bool _useLocalHitPoint;

    private const string _logStart = "[Bunker]";

    private int _wrinklesStrengthId;
    private int _focalPointId;
    private int _magnificationId;

    private const float _hitDuration = 0.2f;
    private const float _hitMagnification = 0.1f;

    private void Awake()
    {
        _wrinklesStrengthId = Shader.PropertyToID("_WrinklesStrength");
        _focalPointId = Shader.PropertyToID("_FocalPoint");
        _magnificationId = Shader.PropertyToID("_Magnification");
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (collision.gameObject.TryGetComponent(out Paintball ball))
        {
            RunHitReaction(collision.contacts[0].point);
        }
    }
    public void RunHitReaction(Vector3 worldHitPoint)
    {
        Vector3 hitPoint = worldHitPoint;

        // A renderer that is not statically batched keeps its own transform, so the point is moved
        // into object space by subtracting the position and rotating by the negated Euler angles.
        // A statically batched mesh keeps the world point unless _useLocalHitPoint forces the
        // local one.
        if (_useLocalHitPoint || !_renderer.isPartOfStaticBatch)
        {
            hitPoint = worldHitPoint - transform.position;
            hitPoint = Quaternion.Euler(-transform.rotation.eulerAngles) * hitPoint;
        }
        // Stopping first lets a new hit restart the fade from full strength.
        StopAllCoroutines();
        StartCoroutine(HitReactionRoutine(1, 0, hitPoint, _hitDuration));
    }
    private IEnumerator HitReactionRoutine(float start, float end, Vector3 hitPoint, float duration)
    {
        _renderer.material.SetVector(_focalPointId, hitPoint);
        _renderer.material.SetFloat(_magnificationId, _hitMagnification);

        float passedTime = 0;
        while (passedTime < duration)
        {
            float lerped = Mathf.Lerp(start, end, passedTime / duration);
            _renderer.material.SetFloat(_wrinklesStrengthId, lerped);

            passedTime += Time.deltaTime;
            yield return null;
        }

        _renderer.material.SetFloat(_wrinklesStrengthId, end);
        _renderer.material.SetFloat(_magnificationId, 0);
    }
}
