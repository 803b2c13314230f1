/*
 * Shows either the games list, in dev mode, or the join section, then deactivates its own
 * GameObject. Awake runs once per object, so this choice is made one time.
 */
using UnityEngine;

public class SpectatorBoot : MonoBehaviour
{
    [SerializeField] private bool _devMode;
    [SerializeField] private GameObject _gamesList;
    [SerializeField] private GameObject _joinSection;

    private void Awake()
    {
        _gamesList.SetActive(_devMode);
        _joinSection.SetActive(!_devMode);
        gameObject.SetActive(false);
    }
}
