/*
 * Whiteboard that refreshes the current friends tab once the user is logged in and connected, then
 * updates presence on a timer. TryActivate refreshes the tab and sets the first tick 1 s later,
 * and each later tick comes _updateDelay seconds after the previous one. Opening a tab pushes the
 * next tick back by a full _updateDelay. If login or connection is lost at a tick, the timer stops
 * until TryActivate runs again.
 */
using MasterServerToolkit.MasterServer;
using UnityEngine;

public class FriendsBoard : Whiteboard
{
    [SerializeField, SnapRange(1, 30, 1)] private int _updateDelay;
    
    private const float _initialDelay = 1f;
    
    private float _updateThreshold;
    private bool _timerActive;

    protected override void OnAwake()
    {
        // The current tab is activated even when TryActivate returns early, so the board shows a
        // tab before any refresh.
        Tabs[CurTabId].Activate();
        TryActivate();
    }

    public void TryActivate()
    {
        if (!Auth.ExistsAndLoggedIn)
            return;

        if (!Mst.Connection.IsConnected)
            return;

        Tabs[CurTabId].Refresh();
        _timerActive = true;
        _updateThreshold = Time.time + _initialDelay;
    }

    protected override void OnTabOpened()
    {
        if (!_timerActive)
            return;

        _updateThreshold = Time.time + _updateDelay;
    }

    private void FixedUpdate()
    {
        if (!_timerActive)
            return;

        if (Time.time > _updateThreshold)
        {
            _updateThreshold = Time.time + _updateDelay;

            // Login and connection are checked again on every tick because either can be lost
            // after activation.
            if (Auth.ExistsAndLoggedIn && Mst.Connection.IsConnected)
            {
                UpdatePresence();
            }
            else
            {
                _timerActive = false;
            }
        }
    }

    private void UpdatePresence()
    {
        // Presence is refreshed only when the open tab is a FriendsTab of type Added; other tabs
        // are skipped while the timer keeps running.
        if (Tabs[CurTabId] is FriendsTab tab)
        {
            if (tab.Type == FriendsTab.TabType.Added)
            {
                tab.UpdatePresence();
            }
        }
    }
}
