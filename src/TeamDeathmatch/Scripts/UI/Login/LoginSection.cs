/*
 * Drives the login screen. When an Xsolla token appears, at Start or on change, it waits until an
 * access token is present, swaps to the nickname section and schedules the Auth login. Logout
 * reverses this by resetting the nickname section, returning to the login canvas and stopping the
 * master-server connection process.
 */
using Xsolla.Core;
using Xsolla.Demo;
using UnityEngine;
using MasterServerToolkit.MasterServer;

public class LoginSection : MonoBehaviour
{
  [SerializeField]
  private Canvas _sectionCanvas;
  [SerializeField]
  private NicknameSection _nicknameSection;

  private void Awake()
  {
    XsollaToken.TokenChanged += OnUserTokenChanged;
  }

  private void Start()
  {
    if (!XsollaToken.Exists)
    {
      DemoController.Instance.SetInitialState(_sectionCanvas);
      return;
    }

    OnLoginHappened();
  }

  private void OnDestroy()
  {
    XsollaToken.TokenChanged -= OnUserTokenChanged;
  }

  private void OnUserTokenChanged()
  {
    if (!XsollaToken.Exists) return;

    OnLoginHappened();
  }

  private void OnLoginHappened()
  {
    // Polls until the token exists with a non-empty access token. Only then does it swap sections
    // and, after 0.25 seconds, call Auth.Instance.LogIn with false.
    Utils.WaitUntil(() =>
    {
      if (XsollaToken.Exists && !string.IsNullOrEmpty(XsollaToken.AccessToken))
      {
        return true;
      }
      else
      {
          return false;
      }
    },
    () =>
    {
      TransitionTo(true);
      Utils.WaitAndPerform(0.25f, Auth.Instance.LogIn, false);
    });
  }

  public void SkipLogin()
  {
    TransitionTo(true);
  }

  private void TransitionTo(bool nicknameSection)
  {
    _sectionCanvas.gameObject.SetActive(!nicknameSection);
    _nicknameSection.gameObject.SetActive(nicknameSection);
  }

  public void LogOut()
  {
    Auth.Instance.LogOut();
  }
  public void OnLogoutHappened()
  {
    _nicknameSection.ResetValues();
    TransitionTo(false);
    DemoController.Instance.SetInitialState(_sectionCanvas);
    ClientToMasterConnector.Instance.StopConnectionProcess();
  }
}
