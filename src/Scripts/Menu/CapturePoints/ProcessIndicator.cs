using UnityEngine;
using UnityEngine.UI;

// Shows whether the point is neutral, being fought over, or captured (in the capturing team's color).
public class ProcessIndicator : MonoBehaviour
{
    public enum ProcessState
    {
        Neutral,
        Processing,
        Captured
    }

    [SerializeField] private Image _icon;
    [SerializeField] private Color _neutralColor = Color.white;
    [SerializeField] private Color _processingColor = Color.yellow;

    public ProcessState CurrentState { get; private set; }

    public void Init()
    {
        UpdateState(ProcessState.Neutral, default);
    }

    public void UpdateState(ProcessState state, Color capturedColor)
    {
        CurrentState = state;
        _icon.color = state == ProcessState.Captured ? capturedColor : state == ProcessState.Processing ? _processingColor : _neutralColor;
    }
}
