/*
 * Shows the splash object from Awake, then after _showDuration seconds hides it and activates
 * _showAfter.
 */
using System.Collections;
using UnityEngine;

public class SplashTransition : MonoBehaviour
{
    [SerializeField] private GameObject _splash;
    [SerializeField] private float _showDuration;
    [SerializeField] private GameObject _showAfter;

    private void Awake()
    {
        _splash.SetActive(true);
        _showAfter.SetActive(false);
    }
    /// <summary>
    /// Unity runs an IEnumerator Start as a coroutine, so this wait doesn't block the frame.
    /// </summary>
    private IEnumerator Start()
    {
        yield return Utils.WaitForSeconds(_showDuration);
        _splash.SetActive(false);
        _showAfter.SetActive(true);
    }
}
