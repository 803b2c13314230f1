/*
 * Invokes the serialized UnityEvent when ShowRanked is called while the mode-search toggle is on,
 * and otherwise does nothing.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class RankedBoardShow : MonoBehaviour
{
    public Toggle _modeSearch;
    public UnityEvent _event;

    public void ShowRanked()
    {
        if(_modeSearch.isOn)
        {
            _event.Invoke();
            Debug.Log("yews");
        }
    }
}
