/*
 * Button with a cooldown: a click disables it, raises Clicked and shows a countdown of _timer
 * seconds, after which the button is enabled again. Clicks during the countdown are ignored.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class TimerButton : MonoBehaviour
{
    [SerializeField] private Button _btn;
    [SerializeField, SnapRange(1, 20, 1)] private int _timer;
    [SerializeField] private TMP_Text _timerView;
    public UnityEvent Clicked;
    private bool _timerActive;
    private float _passedTime;

    private void OnEnable()
    {
        _btn.onClick.AddListener(OnClickHappened);
    }

    /// <summary>
    /// Removing the listener here pairs with OnEnable, so re-enabling does not add a second
    /// listener.
    /// </summary>
    private void OnDisable()
    {
        _btn.onClick.RemoveListener(OnClickHappened);
    }

    private void Update()
    {
        if (_timerActive == false)
            return;

        if(_passedTime >= _timer)
        {
            UpdateState(false);
        }
        else
        {
            // Shows the remaining whole seconds before advancing time: with _timer 5 and 1.7
            // seconds passed it shows 4s.
            _timerView.text = (_timer - (int)_passedTime).ToString() + "s";
            _passedTime += Time.deltaTime;
        }
    }

    private void OnClickHappened()
    {
        if (_timerActive)
            return;

        UpdateState(true);
        Clicked?.Invoke();
    }

    private void UpdateState(bool active)
    {
        _timerActive = active;
        _btn.interactable = !active;
        _passedTime = 0;
        _timerView.text = active ? _timer.ToString() : "0";
        _timerView.text += "s";
        _timerView.gameObject.SetActive(active);
    }
}
