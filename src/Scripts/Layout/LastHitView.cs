/*
 * Shows a line from the shot origin to the hit point and a marker at the hit for _showDuration
 * seconds. Both objects are unparented while shown, so they stay at their world positions even if
 * this object moves. Afterwards they are hidden and reparented under this object.
 */
using System.Collections;
using UnityEngine;

public class LastHitView: MonoBehaviour
{
    [SerializeField] private LineRenderer _lr;
    [SerializeField] private GameObject _hitPos;
    [SerializeField] private float _showDuration;

    public void Show(Vector3 shootPos, Vector3 hitPos) => StartCoroutine(ShowRoutine(shootPos, hitPos));

    private IEnumerator ShowRoutine(Vector3 shootPos, Vector3 hitPos)
    {
        // SetParent keeps the world position by default, so detaching and reattaching does not
        // move the objects.
        _lr.transform.SetParent(null);
        _hitPos.transform.SetParent(null);

        // Point order is hit first, then shooter.
        _lr.SetPositions(new Vector3[] { hitPos, shootPos });
        _hitPos.transform.position = hitPos;

        _lr.gameObject.SetActive(true);
        _hitPos.SetActive(true);

        yield return Utils.WaitForSeconds(_showDuration);

        _lr.gameObject.SetActive(false);
        _hitPos.SetActive(false);

        _lr.transform.SetParent(transform);
        _hitPos.transform.SetParent(transform);
    }
}
