/*
 * Runs the boot screen. One second after Start it opens the Blink eyes. The first StartTransition
 * call raises TransitionHappening and closes the eyes, then loads _startScene after _waitingTime
 * seconds.
 */
using UnityEngine;
using UnityEngine.Events;

public class Boot : MonoBehaviour
{
    [SerializeField] private bool _initVoiceChat;
    [Scene, SerializeField] private string _startScene;
    [SerializeField, SnapRange(0.25f, 5f, 0.25f)] private float _waitingTime;
    [SerializeField] private Blink _blink;

    public UnityEvent TransitionHappening;
    private bool _inTransition;

    private void Start()
    {
        _blink.WaitAndOpen(1f);
    }
    public void StartTransition()
    {
        // Ignores repeat calls, because _inTransition is never reset here.
        if (_inTransition) return;
        TransitionHappening?.Invoke();
        _inTransition = true;
        _blink.CloseEyes();

        Utils.WaitAndPerform(_waitingTime, () =>
        {
            Utils.LoadScene(_startScene);
        });
    }
}
