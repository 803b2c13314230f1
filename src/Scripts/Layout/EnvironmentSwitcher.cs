/*
 * Buttons that step the layout editor through its environments. _loading drops further clicks
 * until LayoutEditor raises EnvironmentLoaded. The same event clears the flag and shows the
 * environment name.
 */
using TMPro;
using UnityEngine;

public class EnvironmentSwitcher : MonoBehaviour
{
    [SerializeField] private TMP_Text _environmentView;

    private LayoutEditor _editor;
    private bool _loading;

    private void Awake()
    {
        // Needs a LayoutEditor in a loaded scene by Awake time; the event is unhooked in
        // OnDestroy.
        _editor = FindAnyObjectByType<LayoutEditor>();
        _editor.EnvironmentLoaded += OnEnvironmentLoaded;
    }

    private void OnDestroy()
    {
        if (_editor != null) _editor.EnvironmentLoaded -= OnEnvironmentLoaded;
    }

    private void OnEnvironmentLoaded(string environment)
    {
        _loading = false;
        _environmentView.text = environment;
    }

    public void LoadNext()
    {
        if (_loading) return;
        _loading = true;

        _editor.LoadNextEnvironment();
    }

    public void LoadPrevious()
    {
        if (_loading) return;
        _loading = true;

        _editor.LoadPreviousEnvironment();
    }
}
