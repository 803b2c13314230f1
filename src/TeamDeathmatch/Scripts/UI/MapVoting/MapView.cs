/*
 * Displays one map's name, picture and vote count. It forwards its toggle changes with itself as
 * sender, so one MapVoting handler can serve every view.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;

public class MapView : MonoBehaviour
{
  [SerializeField]
  private TMP_Text _name;
  [SerializeField]
  private RawImage _view;
  [SerializeField]
  private Toggle _toggle;
  [SerializeField]
  private TMP_Text _votesView;

  private Map _map;

  public event UnityAction<MapView, bool> ToggleValueChanged;

  public Toggle Toggle => _toggle;
  public Map Map => _map;

  public void Init(Map map)
  {
    _map = map;
    _name.text = map.Name;
    _view.texture = map.Texture;
    // Removed in OnDestroy, where the null check covers a toggle that is already destroyed.
    _toggle.onValueChanged.AddListener(OnToggleValueChanged);
  }

  private void OnDestroy()
  {
    if(_toggle != null)
    {
      _toggle.onValueChanged.RemoveListener(OnToggleValueChanged);
    }
  }

  public void UpdateVotes(int votes)
  {
    _votesView.text = $"{votes}";
  }

  private void OnToggleValueChanged(bool value)
  {
    ToggleValueChanged?.Invoke(this, value);
  }
}
