/*
 * Toggles the size of whatever enters the trigger with a RootCollider: its root object goes to
 * targetScale when its x scale is exactly 1 and back to 1 otherwise, so each entry flips between
 * the two sizes.
 */
using UnityEngine;

public class BecomeSmall : MonoBehaviour
{
    GameObject _target;
    public int waitSeconds;
    public LayerMask mask;
    public float targetScale;

    private void OnTriggerEnter(Collider other)
    {
        if (other.gameObject.TryGetComponent(out RootCollider controller))
        {
            _target = controller.gameObject.transform.root.gameObject;

            if(_target.transform.localScale.x == 1)
            {
                ToogleScale(targetScale);
            }
            else
            {
                ToogleScale(1);
            }
        }
    }

    private void ToogleScale(float scale)
    {
        Debug.Log(scale);
        _target.transform.localScale = Vector3.one * scale;
    }
}
