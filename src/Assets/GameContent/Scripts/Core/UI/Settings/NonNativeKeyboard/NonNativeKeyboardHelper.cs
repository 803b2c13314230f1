using TMPro;
using UnityEngine;
using UnityEngine.Events;

public class NonNativeKeyboardHelper : MonoBehaviour
{

    [SerializeField] TMP_InputField _bufferField;
    [SerializeField] TMP_InputField _targetField;
    [SerializeField] UnityEngine.UI.InputField _legacyTargetField;

    /// <summary>
    /// Selects which target SubmitBuffer writes to: the legacy field when true, the TMP field
    /// otherwise.
    /// </summary>
    public bool legacy;

    public bool presentOnStart;
    [SerializeField] UnityEvent _onSpawn;

    void Start()
    {
        if (presentOnStart)
        {
            _onSpawn.Invoke();
            Debug.Log("invoked");
        }
    }

    // Method to copy text from buffer input field to the target input field
    public void SubmitBuffer()
    {
        // Copy text from buffer input field to the target input field
        if (!legacy)
            _targetField.text = _bufferField.text;
        else
            _legacyTargetField.text = _bufferField.text;
    }

    // Initialize the script with the target input field
    public void Init(TMP_InputField field)
    {
        // Replaces the serialized target, so a spawned keyboard writes to the field that spawned
        // it.
        _onSpawn.Invoke();
        _targetField = field;
    }
}
