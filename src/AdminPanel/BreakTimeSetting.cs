/*
 * Integer setting bound to the server's BreakTime. Synced values are stored in
 * ModeInfo.TimeForRoundEnd, and local changes go out through UpdateBreakTimeServerRpc.
 */
using UnityEngine;

public class BreakTimeSetting : AdminPanelSettingInt
{
    protected override void InitServer(AdminPanelServer server)
    {
        InitSource(server.BreakTime);
    }

    protected override void OnSourceChanged(int prev, int cur)
    {
        base.OnSourceChanged(prev, cur);

        // Also runs once during Init, so ModeInfo holds the server value from the start.
        ModeInfo.TimeForRoundEnd = cur;

        Logger.Log($"{LogStart} {typeof(BreakTimeSetting)} is synced! Value: {cur}");
    }

    protected override void OnValueChanged(int value)
    {
        Logger.Log($"{LogStart} Trying to change {typeof(BreakTimeSetting)} to {value}");
        Server.UpdateBreakTimeServerRpc(value);
    }
}
