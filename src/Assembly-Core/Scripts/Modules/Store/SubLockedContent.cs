/*
 * Shows _content only while the subscription is unlocked. Unlocking shows the content and
 * subscribes to logout, and a logout hides it again.
 */
using UnityEngine;

public class SubLockedContent : MonoBehaviour
{
    [SerializeField] private Subscription _sub;
    [SerializeField] private GameObject _content;

    private void Awake()
    {
        // Hidden first, so the content becomes visible only through OnSubUnlocked.
        _content.SetActive(false);
        if (_sub.Unlocked)
        {
            OnSubUnlocked();
        }
        _sub.UnlockHappened += OnSubUnlocked;
    }
    private void OnDestroy()
    {
        _sub.UnlockHappened -= OnSubUnlocked;
        if (Auth.Instance != null)
        {
            Auth.Instance.LogoutHappened -= OnLogout;
        }
    }

    private void OnSubUnlocked()
    {
        _content.SetActive(true);
        // Removing before adding keeps a single logout handler when unlock fires more than once.
        Auth.Instance.LogoutHappened -= OnLogout;
        Auth.Instance.LogoutHappened += OnLogout;
    }

    private void OnLogout()
    {
        _content.SetActive(false);
    }
}
