/*
 * Loads the target scene once per component, through ModeExit when online and directly otherwise;
 * _clicked blocks repeat clicks.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class LoginToUnlockButton : MonoBehaviour
{
  [SerializeField, Scene]
  private string _targetScene;

  private bool _clicked;

  public void OnButtonClicked()
  {
    if(_clicked) return;

    if(Utils.IsOnline)
    {
      ModeExit.ForceExitTo(_targetScene);
    }
    else
    {
      SceneManager.LoadScene(_targetScene);
    }

    _clicked = true;
  }
}
