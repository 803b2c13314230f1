/*
 * Holds the Player whose root object last entered the trigger and clears it when any Player
 * leaves. LoadSettings forwards to that Player if one is held.
 */
using UnityEngine;

public class LoadControlOptions : MonoBehaviour
{
  public Player _player;
  void OnTriggerEnter(Collider other)
  {
    if(other.transform.root.TryGetComponent(out Player player))
    {
      _player = player;
    }
  }
  void OnTriggerExit(Collider other)
  {
    if(other.transform.root.TryGetComponent(out Player player))
    {
      _player = null;
    }
  }
  public void LoadSettings()
  {
    Debug.Log("settigns loaded");
    if (_player != null)
      _player.LoadSettings();
  }
}
