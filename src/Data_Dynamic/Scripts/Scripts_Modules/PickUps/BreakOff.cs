/*
 * A client-side pickup zone that remembers the local player, or any player when offline, standing
 * in its trigger. Apply boosts that player's movement and marker spread, then eases them back over
 * BoostDuration: BreakOffMultiplier lerps to 1 and BreakOffSpreadMultiplier to 0. Leaving the
 * trigger while Active, the routine finishing, or destroying the object resets them to 1 and 0.
 */
using System.Collections;
using UnityEngine;

public class BreakOff : MonoBehaviour
{
    public bool Active;

    public LayerMask LayerMask;
    public float BreakOffMultiplier;
    public float BreakOffSpreadMultiplier;
    public float BoostDuration;

    private Player _storedPlayer;

    private void OnTriggerStay(Collider other)
    {
        // Server instances skip all trigger handling, so the effect runs only on non-server
        // instances.
        if (Utils.IsServer) return;

        if (Utils.HasLayer(LayerMask, other.gameObject.layer) && other.transform.root.TryGetComponent(out Player player) && player != null)
        {
            if (player.IsLocalPlayer || Utils.IsOffline)
            {
                _storedPlayer = player;
            }
        }
    }
    private void OnTriggerExit(Collider other)
    {
        if (Utils.IsServer) return;
        // _storedPlayer is not cleared on exit, so a later Apply still targets the last player
        // seen.
        if (_storedPlayer == null) return;

        if (Utils.HasLayer(LayerMask, other.gameObject.layer) && other.transform.root.TryGetComponent(out Player player) && player != null)
        {
            if (player.IsLocalPlayer || Utils.IsOffline)
            {
                if (Active)
                {
                    StopAllCoroutines();
                    Deactivate();
                }
            }
        }
    }

    [ContextMenu("Apply")]
    public void Apply()
    {
        Active = true;

        // Active is set even when no player is stored, but then no coroutine runs and nothing is
        // boosted.
        if (_storedPlayer != null)
        {
            StartCoroutine(ApplyRoutine(BoostDuration, Deactivate));
        }
    }

    private IEnumerator ApplyRoutine(float duration, System.Action finish)
    {
        float passedTime = 0;
        float start = BreakOffMultiplier;
        float target = 1;
        float startSpread = BreakOffSpreadMultiplier;
        float targetSpread = 0;

        while (passedTime < duration)
        {
            // Example: with a multiplier of 2 and a duration of 4 s, the boost at 1 s is Lerp(2,
            // 1, 0.25) = 1.75.
            float lerped = Mathf.Lerp(start, target, passedTime / duration);
            _storedPlayer.Mover.UpdateBreakOffBoost(lerped);

            if (_storedPlayer.Marker != null)
            {
                float lerped2 = Mathf.Lerp(startSpread, targetSpread, passedTime / duration);
                _storedPlayer.Marker.UpdateBreakOffSpread(lerped2);
            }

            passedTime += Time.deltaTime;
            yield return null;
        }

        // Writes the exact targets, because the last frame's fraction stays below 1.
        _storedPlayer.Mover.UpdateBreakOffBoost(target);

        if (_storedPlayer.Marker != null)
        {
            _storedPlayer.Marker.UpdateBreakOffSpread(targetSpread);
        }

        finish?.Invoke();
    }
    private void Deactivate()
    {
        Active = false;

        if (_storedPlayer != null)
        {
            _storedPlayer.Mover.UpdateBreakOffBoost(1);

            if (_storedPlayer.Marker != null)
            {
                _storedPlayer.Marker.UpdateBreakOffSpread(0);
            }
        }
    }
    private void OnDestroy()
    {
        if (_storedPlayer != null)
        {
            _storedPlayer.Mover.UpdateBreakOffBoost(1);

            if (_storedPlayer.Marker != null)
            {
                _storedPlayer.Marker.UpdateBreakOffSpread(0);
            }
        }
    }
}
