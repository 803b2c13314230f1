using UnityEngine;
using UnityEngine.Events;

public class FindGameButton : MonoBehaviour
{
    /// <summary>
    /// Transfers control to overlay UI
    /// </summary>
    public UnityEvent FindStarted;

    /// <summary>
    /// On button Click
    /// </summary>
    public void Find(GameModeInfo modeToFind)
    {
        if (ClientMasterInteractor.Instance == null)
        {
            return;
        }

        FindStarted.Invoke();

        // The random suffix from 0 to 9999 makes room names differ, though two rooms can still get
        // the same name.
        ClientMasterInteractor.FindGame(new RoomInfo($"{modeToFind.Mode} {UnityEngine.Random.Range(0, 10000)}", modeToFind));
    }

    /// <summary>
    /// On button Click
    /// </summary>
    public void Quick()
    {
        if (ClientMasterInteractor.Instance == null)
        {
            return;
        }

        FindStarted.Invoke();

        // Quick match passes no mode.
        ClientMasterInteractor.FindGame(new RoomInfo($"Quick {UnityEngine.Random.Range(0, 10000)}", null, true, true));
    }
}
