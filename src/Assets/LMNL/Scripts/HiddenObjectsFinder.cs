using UnityEngine;

/// <summary>
/// Holds only a serialized _find flag and has no behaviour.
/// </summary>
public class HiddenObjectsFinder : MonoBehaviour
{
    [SerializeField] private bool _find;
}
