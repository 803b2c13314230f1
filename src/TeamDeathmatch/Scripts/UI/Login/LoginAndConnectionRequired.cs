/*
 * Shows a login prompt, a not-connected notice or the real content, depending on the player's auth
 * state and master-server connection. It refreshes on login and on connection open and close. Each
 * handler re-evaluates the whole state before raising its own UnityEvent, so listeners see the
 * panels already switched.
 */
using UnityEngine;
using UnityEngine.Events;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Utils;

public class LoginAndConnectionRequired : MonoBehaviour
{
  [SerializeField]
  private Transform _content;
  [SerializeField]
  private Transform _loginRequired;
  [SerializeField]
  private Transform _notConnected;

  public UnityEvent LoginHappened;
  public UnityEvent Connected;

  private void Awake()
  {
    UpdateState();
    // The login event is hooked only when not yet logged in, so if the player is already logged in
    // at Awake, LoginHappened is never raised.
    if(Auth.Instance != null && !Auth.Instance.LoggedIn)
    {
      Auth.Instance.LoginFinished += OnLoginFinished;
    }
    if(ClientToMasterConnector.Instance != null)
    {
      ClientToMasterConnector.Instance.OnConnectionOpenEvent.AddListener(OnConnectionOpened);
      ClientToMasterConnector.Instance.OnConnectionCloseEvent.AddListener(OnConnectionClosed);
    }
  }

  private void OnDestroy()
  {
    if(Auth.Instance != null)
    {
      Auth.Instance.LoginFinished -= OnLoginFinished;
    }
    if(ClientToMasterConnector.Instance != null)
    {
      ClientToMasterConnector.Instance.OnConnectionOpenEvent.RemoveListener(OnConnectionOpened);
      ClientToMasterConnector.Instance.OnConnectionCloseEvent.RemoveListener(OnConnectionClosed);
    }
  }

  private void OnConnectionOpened()
  {
    UpdateState();
    Connected?.Invoke();
  }
  private void OnConnectionClosed()
  {
    UpdateState();
  }

  private void OnLoginFinished()
  {
    UpdateState();
    LoginHappened?.Invoke();
  }

  private void UpdateState()
  {
    bool logged = Auth.ExistsAndLoggedIn;
    _loginRequired.gameObject.SetActive(!logged);
    _content.gameObject.SetActive(logged);
    // When not logged in, _notConnected keeps whatever state it had. Content is shown only when
    // the player is both logged in and connected.
    if(logged)
    {
      bool connected = Mst.Connection.IsConnected;
      _notConnected.gameObject.SetActive(!connected);
      _content.gameObject.SetActive(connected);
    }
  }
}
