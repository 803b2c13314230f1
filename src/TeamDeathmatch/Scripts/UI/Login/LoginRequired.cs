/*
 * Toggles a login button and an optional content panel on auth changes, treating an anonymous user
 * as not logged in. It re-raises login and logout as UnityEvents after updating.
 */
using UnityEngine;
using UnityEngine.Events;

public class LoginRequired : MonoBehaviour
{
  [SerializeField]
  private Transform _content;
  [SerializeField]
  private Transform _btn;

  public UnityEvent LoginHappened;
  public UnityEvent LogoutHappened;

  private void Awake()
  {
    UpdateState();
    if(Auth.Instance != null)
    {
      Auth.Instance.LoginFinished += OnLoginFinished;
      Auth.Instance.LogoutHappened += OnLogoutHappened;
    }
  }

  private void OnDestroy()
  {
    if(Auth.Instance != null)
    {
      Auth.Instance.LoginFinished -= OnLoginFinished;
      Auth.Instance.LogoutHappened -= OnLogoutHappened;
    }
  }

  private void OnLogoutHappened()
  {
    UpdateState();
    LogoutHappened?.Invoke();
  }

  private void OnLoginFinished()
  {
    UpdateState();
    LoginHappened?.Invoke();
  }

  private void UpdateState()
  {
    bool logged = Auth.ExistsAndInitialized;
    if(logged)
    {
      // An initialized but anonymous user counts as logged out, so the button stays visible.
      logged = Auth.Instance.UserInfo.is_anonymous == false;
    }
    _btn.gameObject.SetActive(!logged);
    // Content is optional; only the button is required.
    if(_content != null)
    {
      _content.gameObject.SetActive(logged);
    }
  }
}
