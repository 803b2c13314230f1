/*
 * Shows one tab of a sliding whiteboard at a time. Next and previous wrap around the tab list.
 * Each switch tweens the tabs container so the chosen tab's start position comes to the
 * container's origin. A flag blocks further switches until the tween completes. Subclasses hook in
 * through OnAwake and OnTabOpened.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Rendering;

public class Whiteboard : MonoBehaviour
{
    public List<Tab> Tabs => _tabs;
    public int CurTabId => _curTabId;

    [SerializeField] private Transform _tabsContainer;
    [SerializeField] private List<Tab> _tabs = new List<Tab>();
    [SnapRange(0.1f, 5.0f, 0.1f)]
    [SerializeField] private float _animDuration;
    [SerializeField] private AnimationCurve _animCurve;
    [SerializeField] private Tab _startTab;
    
    private int _curTabId;

    private TweenParams _tweenParams;
    private bool _animating;
    private int _startTabId;
    
    private void Awake()
    {
        // If _startTab is not in the list, _startTabId keeps its default of 0 and the first tab
        // opens.
        for (int i = 0; i < _tabs.Count; i++)
        {
            if (_tabs[i] == _startTab)
            {
                _startTabId = i;
                break;
            }
        }

        _curTabId = _startTabId;

        SetupTweenParams();
        OnAwake();
    }

    protected virtual void OnAwake() { }

    private void SetupTweenParams()
    {
        if (_tweenParams == null)
        {
            _tweenParams = new TweenParams();
        }
        
        _tweenParams.SetEase(_animCurve);
    }

    [ContextMenu("OpenNext")]
    public void OpenNext()
    {
        OpenTab(true);
    }

    [ContextMenu("OpenPrevious")]
    public void OpenPrevious()
    {

        OpenTab(false);
    }

    private void OpenTab(bool next)
    {
        if(_animating) { return; }
        _animating = true;
        _tabs[_curTabId].Deactivate();
        _curTabId = GetTabId(_curTabId, next);
        // Moving the container by the negative of the tab's x brings that tab to x = 0. Example: a
        // tab at x = 2 sends the container to −2.
        float otherTabScreenPosX = _tabs[_curTabId].StartLocalPos.x * -1;
        _tabsContainer.DOLocalMoveX(otherTabScreenPosX, _animDuration, false)
            .SetAs(_tweenParams)
            .OnComplete(() => { _animating = false; });
        _tabs[_curTabId].Activate();
        _tabs[_curTabId].Refresh();
        OnTabOpened();
    }

    protected virtual void OnTabOpened() { }

    private int GetTabId(int curId, bool next)
    {
        if (next)
        {
            curId = (curId + 1) % _tabs.Count;
        }
        else
        {
            // Adding Count keeps the value non-negative before the modulo. Example: with 3 tabs,
            // going back from 0 gives (0 − 1 + 3) % 3 = 2.
            curId = (curId - 1 + _tabs.Count) % _tabs.Count;
        }

        return curId;
    }
}
