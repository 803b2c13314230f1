/*
 * Damage marker that Init sizes from the sprite's on-screen footprint. Each frame it then faces
 * the main camera, takes its scale from a curve stretched to its lifetime, and destroys itself
 * once that lifetime has passed.
 */
using UnityEngine;

/// <summary>
/// View with UI-Look for showing damage.
/// </summary>
public class HitView : MonoBehaviour
{
    [SerializeField] private Transform _icon;
    [SerializeField] private SpriteRenderer _spriteRenderer;
    [SerializeField] private AnimationCurve _animationCurve;

    public SpriteRenderer SpriteRenderer => _spriteRenderer;

    private float _lifetime;
    private float _passedTime;

    /// <param name="zRot">Rotation in degrees</param>
    public void Init(float zRot, float sizeRef, float lifetime)
    {
        _icon.rotation = Quaternion.AngleAxis(zRot, _icon.transform.forward);

        Vector3 leftBottomBorder = transform.position;
        Vector3 rightBottomBorder = leftBottomBorder + SpriteRenderer.sprite.bounds.extents;

        Vector3 convertedLBB = Camera.main.WorldToScreenPoint(leftBottomBorder);
        Vector3 convertedRBB = Camera.main.WorldToScreenPoint(rightBottomBorder);
        convertedLBB.z = 0;
        convertedRBB.z = 0;

        // Screen-space distance between the object's position and its position plus the sprite
        // extents, with depth removed.
        float distance = Vector3.Distance(convertedLBB, convertedRBB);

        // Keeps the division below from dividing by zero.
        if (distance == 0)
        {
            distance = 0.001f;
        }
        float spriteLength = distance * 0.71f * 2;

        // For example, sizeRef 100 with spriteLength 50 doubles the current scale.
        float multiplier = sizeRef / spriteLength;
        transform.localScale *= multiplier;

        // The curve is rebuilt from the lifetime and the new scale, because Update sets the scale
        // only from the curve.
        _animationCurve = Utils.ScaleCurve(_animationCurve, lifetime, transform.localScale.x);

        _lifetime = lifetime;
    }

    private void Update()
    {
        transform.LookAt(Camera.main.transform);
        transform.localScale = Vector3.one * _animationCurve.Evaluate(_passedTime);
        if (_passedTime > _lifetime)
        {
            Destroy(gameObject);
        }
        _passedTime += Time.deltaTime;

    }

    private void OnDrawGizmos()
    {
        Gizmos.color = new Color(0, 0, 1, 0.2f);

        Gizmos.matrix = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);
        Gizmos.DrawCube(Vector3.zero, SpriteRenderer.sprite.bounds.size);
    }
}
