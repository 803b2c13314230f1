/*
 * Places a keyboard instance in front of this object, offset along its forward axis, and binds it
 * to the configured input field.
 */
using TMPro;
using UnityEngine;

public class NonNativeKeyboardSpawner : MonoBehaviour
{
    [SerializeField] NonNativeKeyboardHelper _keyboard;
    [SerializeField] TMP_InputField _inputField;

    [SerializeField] float offset;

    private NonNativeKeyboardHelper instantiatedKeyboard;

    //trigger is triggerable when only one instance of the keyboard exists
    public void Spawn()
    {
        // While an earlier keyboard still exists, further calls do nothing. Once it is destroyed,
        // the reference compares as null and a new one can be spawned.
        if (instantiatedKeyboard == null)
        {
            Vector3 spawnPosition = transform.position + transform.forward * offset;

            instantiatedKeyboard = Instantiate(_keyboard, spawnPosition, transform.rotation);
            instantiatedKeyboard.Init(_inputField);
        }
    }
}
