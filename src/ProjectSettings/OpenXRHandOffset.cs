using UnityEngine;

/// <summary>
/// Compatibility class that holds the model and attach transforms of a controller or hand model
/// and can rotate them by an OpenXR offset.
/// </summary>
public class OpenXRHandOffset : MonoBehaviour
{
    /// <summary>
    /// Ref to the parent for model
    /// </summary>
    [SerializeField, Tooltip("Ref to the parent for model")]
    Transform _offsetModel;

    /// <summary>
    /// Ref to the parent for attach
    /// </summary>
    [SerializeField, Tooltip("Ref to the parent for attach")]
    Transform _offsetAttach;

    /// <summary>
    /// OpenXR offset for the hand/model
    /// </summary>
    [SerializeField, Tooltip("OpenXR offset for the hand/model")]
    float _offsetRotOpenXR;

    void Start()
    {
    }

    /// <summary>
    /// Rotate is relative, so every call adds the offset again (30 applied twice gives 60). Model
    /// and attach get the same X rotation, but only the model has its local y and z reset; its x is
    /// kept.
    /// </summary>
    void ApplyOffsetRot(float offset)
    {
        if (_offsetModel != null)
        {
            _offsetModel.Rotate(new Vector3(offset, 0f, 0f));

            // Always 0 out local position for model in this case
            Vector3 localPos = _offsetModel.transform.localPosition;
            localPos.y = 0f;
            localPos.z = 0f;
            _offsetModel.transform.localPosition = localPos;
        }

        if (_offsetAttach != null)
        {
            _offsetAttach.Rotate(new Vector3(offset, 0f, 0f));
        }
    }
}
