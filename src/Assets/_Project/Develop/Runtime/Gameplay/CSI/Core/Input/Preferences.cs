using UnityEngine;

[CreateAssetMenu(fileName = "NewPreferences", menuName = "SO/Preferences", order = 51)]
public class Preferences : ScriptableObject
{
    [SerializeField] private bool _useKeyboardInput;

    public bool UseKeyboardInput => _useKeyboardInput;
}
