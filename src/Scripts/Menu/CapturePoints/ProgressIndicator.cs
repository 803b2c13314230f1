/*
 * Update moves both fills by rate times deltaTime whenever the state is not Still and the rate is
 * positive. It clamps the fills, writes them to the two images and raises Filled on the frame a
 * side first reaches 100. Init sets the team colors and clears everything. UpdateState only sets
 * the direction and rate, so callers drive the bar and ResetValues returns it to zero.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

// One bar, filled from the bottom by one team and from the top by the other, in percents (0..100).
// A team's fill pushes the other team's fill back (together they fill at most the whole bar); reaching 100 raises Filled.
public class ProgressIndicator : MonoBehaviour
{
    /// <summary>
    /// Still freezes the bar, each Increase state grows one side, and Decrease shrinks both sides.
    /// </summary>
    public enum State
    {
        Still,
        IncreaseBottom,
        IncreaseTop,
        Decrease
    }

    [SerializeField] private Image _bottomFill;
    [SerializeField] private Image _topFill;

    private State _state;
    private float _percentsPerSec;

    public event UnityAction<ProgressIndicator> Filled;

    public float ProgressBottom { get; private set; }
    public float ProgressTop { get; private set; }
    public Color BottomColor { get; private set; }
    public Color TopColor { get; private set; }

    public void Init(bool isRedBottom)
    {
        BottomColor = isRedBottom ? Color.red : Color.blue;
        TopColor = isRedBottom ? Color.blue : Color.red;
        _bottomFill.color = BottomColor;
        _topFill.color = TopColor;
        ResetValues();
    }

    public void UpdateState(State state, float percentsPerSec)
    {
        _state = state;
        _percentsPerSec = percentsPerSec;
    }

    public void ResetValues()
    {
        _state = State.Still;
        _percentsPerSec = 0;
        ProgressBottom = 0;
        ProgressTop = 0;
        UpdateView();
    }

    private void Update()
    {
        // A rate of zero or below also stops the bar, whatever the state.
        if (_state == State.Still || _percentsPerSec <= 0)
        {
            return;
        }

        float delta = _percentsPerSec * Time.deltaTime;
        float bottom = ProgressBottom;
        float top = ProgressTop;

        if (_state == State.Decrease)
        {
            // Both sides shrink by the same amount and stop at 0; for example 30/10 minus 15 gives
            // 15/0.
            bottom = Mathf.Max(0, bottom - delta);
            top = Mathf.Max(0, top - delta);
        }
        else if (_state == State.IncreaseBottom)
        {
            Increase(ref bottom, ref top, delta);
        }
        else
        {
            // The top grows here, with the pushing roles swapped.
            Increase(ref top, ref bottom, delta);
        }

        // Compared before the properties are overwritten, so Filled fires only on the crossing
        // into exactly 100, not on every frame a side stays there.
        bool filled = (bottom == 100 && ProgressBottom < 100) || (top == 100 && ProgressTop < 100);
        ProgressBottom = bottom;
        ProgressTop = top;
        UpdateView();

        if (filled)
        {
            Filled?.Invoke(this);
        }
    }

    private static void Increase(ref float own, ref float other, float delta)
    {
        // Example: own 95, other 20, delta 10 gives own 100 and other min(20, 0) = 0. Own 40,
        // other 70, delta 5 gives own 45 and other 55.
        own = Mathf.Min(100, own + delta);
        other = Mathf.Min(other, 100 - own);
    }

    private void UpdateView()
    {
        // Image fill runs from 0 to 1, so percents are divided by 100.
        _bottomFill.fillAmount = ProgressBottom / 100f;
        _topFill.fillAmount = ProgressTop / 100f;
    }
}
