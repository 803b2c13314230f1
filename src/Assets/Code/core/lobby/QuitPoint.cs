/*
 * Runs on clients only. It counts how long the local player's own body stays inside this trigger
 * and calls ModeExit.Exit once that time passes the serialized wait. Leaving the trigger resets
 * the count, so the whole wait must be spent in one continuous stay.
 */
using UnityEngine;

public class QuitPoint : MonoBehaviour
{
    [SerializeField] private float _waitTime;
    private int _playerLayer;
    private float _timer;

    private void Awake()
    {
        _playerLayer = LayerMask.NameToLayer("Player");
    }

    private void OnTriggerStay(Collider other)
    {
        if (Utils.IsServer)
        {
            return;
        }

        if (PlayerUtils.LocalPlayer == null)
        {
            return;
        }

        if (other.gameObject.layer == _playerLayer)
        {
            // Colliders on the Player layer can belong to other players, so the root object is
            // compared to keep their presence from advancing this client's timer.
            if (PlayerUtils.LocalPlayer.gameObject != other.transform.root.gameObject)
            {
                return;
            }

            _timer += Time.deltaTime;
            Logger.Log("OnTriggerStay Timer: " + _timer);

            // The comparison is strictly greater: with a wait of 3, the exit fires on the first
            // frame the summed deltaTime exceeds 3, and the timer restarts at zero.
            if (_timer > _waitTime)
            {
                _timer = 0;
                ModeExit.Exit();
            }
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (Utils.IsServer)
        {
            return;
        }

        if (PlayerUtils.LocalPlayer == null)
        {
            return;
        }

        if (other.gameObject.layer == _playerLayer)
        {
            if (PlayerUtils.LocalPlayer.gameObject != other.transform.root.gameObject)
            {
                return;
            }

            Logger.Log("OnTriggerExit Timer: " + _timer);
            _timer = 0;
        }
    }
}
