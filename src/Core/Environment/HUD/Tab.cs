/*
 * Base for a switchable tab: it keeps an active flag, raises Activated or Deactivated when
 * toggled, and records its starting local position in Awake. Refresh is an empty hook that
 * subclasses can override.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;


public class Tab : MonoBehaviour
{
    #region Variables
    private bool _active = false;
    private Vector3 _startLocalPos;

    public UnityEvent Activated, Deactivated;
    #endregion


    #region Properties
    public bool Active => _active;
    public Vector3 StartLocalPos => _startLocalPos;
    #endregion


    #region Unity Methods
    private void Awake()
    {
        _startLocalPos = transform.localPosition;
    }
    #endregion


    #region Public Methods
    public void Activate()
    {
        _active = true;
        Activated?.Invoke();
    }

    public void Deactivate()
    {
        _active = false;
        Deactivated?.Invoke();
    }

    public virtual void Refresh()
    {

    }
    #endregion
}
